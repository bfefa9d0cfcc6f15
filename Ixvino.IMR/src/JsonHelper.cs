/*
 * Reads JSON into objects and writes objects to existing JSON files. The Newtonsoft serializers
 * write dates in JavaScript Date constructor form and skip null values. The path-based methods
 * share one lock, so their reads and writes never overlap within this process. Errors are caught
 * and turned into a default or false result.
 */
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace Ixvino.IMR
{
    public class JsonHelper
    {
        /// <summary>
        /// One lock object serves both path-based methods and is held through the whole open, parse
        /// or write, and close.
        /// </summary>
        private static object fileLock = new object();

        #region  Json操作
        /// <summary>
        /// 读取Json到某个类
        /// </summary>
        /// <param name="stream"></param>
        /// <returns></returns>
        public static T ReadJsonToModel<T>(Stream stream)
        {
            T results = default(T);
            // Disposing the StreamReader also closes the caller's stream.
            using (var reader = new StreamReader(stream))
            {
                try
                {
                    var serializer = new JsonSerializer();
                    serializer.Converters.Add(new JavaScriptDateTimeConverter());
                    // Null JSON values are skipped, so matching properties keep whatever the
                    // constructor set.
                    serializer.NullValueHandling = NullValueHandling.Ignore;

                    JsonReader jsonReader = new JsonTextReader(reader);

                    results = serializer.Deserialize<T>(jsonReader);

                }
                catch (System.Exception ex)
                {
                    // The exception is discarded, so malformed JSON returns default(T), e.g. null
                    // for a class.
                    ex.Message.ToString();
                }
            }
            return results;
        }


        /// <summary>
        /// 读取Json到某个类
        /// </summary>
        /// <param name="jsonPath"></param>
        /// <returns></returns>
        public static T ReadJsonToModel<T>(string jsonPath)
        {
            T results = default(T);
            // A missing file returns default(T) without locking or opening anything.
            if (File.Exists(jsonPath))
            {
                lock (fileLock)
                {
                    using (FileStream file = new FileStream(jsonPath, FileMode.OpenOrCreate))
                    {
                        using (var reader = new StreamReader(file))
                        {
                            try
                            {
                                var serializer = new JsonSerializer();
                                serializer.Converters.Add(new JavaScriptDateTimeConverter());
                                serializer.NullValueHandling = NullValueHandling.Ignore;

                                JsonReader jsonReader = new JsonTextReader(reader);

                                results = serializer.Deserialize<T>(jsonReader);

                            }
                            catch (System.Exception ex)
                            {
                               ex.Message.ToString();
                            }
                        }
                    }
                }
            }
            return results;
        }

        /// <summary>
        /// 将某个类写入Json
        /// </summary>
        /// <param name="jsonPath"></param>
        /// <param name="model"></param>
        /// <returns></returns>
        public static bool WriteJsonToModel<T>(string jsonPath,T model)
        {
            bool isSuccess = false;
            // Only an existing file is written; otherwise nothing happens and false is returned.
            if (File.Exists(jsonPath))
            {
                lock (fileLock)
                {
                    // The text is serialized in memory first, so an exception midway leaves the
                    // file as it was while the method returns false.
                    using (MemoryStream file = new MemoryStream())
                    {
                        using (var writer = new StreamWriter(file))
                        {
                            try
                            {
                                var serializer = new JsonSerializer();
                                serializer.Converters.Add(new JavaScriptDateTimeConverter());
                                serializer.NullValueHandling = NullValueHandling.Ignore;

                                JsonWriter jsonWriter = new JsonTextWriter(writer);
                               
                                serializer.Serialize(jsonWriter, model);
                                // Closing the JsonWriter also closes the StreamWriter and flushes
                                // the text, which then replaces the file before success is recorded.
                                jsonWriter.Close();
                                File.WriteAllBytes(jsonPath, file.ToArray());
                                writer.Dispose();

                                isSuccess = true;

                            }
                            catch (System.Exception ex)
                            {
                                ex.Message.ToString();
                            }
                        }
                    }
                }
            }
            return isSuccess;
        }
        #endregion
    }
}
