/*
 * Keeps fixed-size ring buffers of timestamp/value records in one memory-mapped file under the
 * data folder of the current directory, one ring per Guid key, so queued values survive a restart.
 * The file starts with a table of 16-byte Guid slots, followed by one block per slot holding a
 * 16-byte head/tail header and that ring's records. AddQueue claims a free slot, Enqueue and
 * Dequeue move the offsets stored in the header, and BatchPeek reads waiting records without
 * removing them. Each ring keeps at most queueDataCount − 1 records and overwrites the oldest when
 * full.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

using Ixvino.IMR.Helper;

namespace Ixvino.IMR.Core
{
    public class MemoryMappedFileQueues
    {
        private MemoryMappedFile File;
        private UnmanagedMemoryAccessor PkDataAccessor;

        private long QUEUE_COUNT;

        private long QUEUEDATA_COUNT;

        private long SINGLE_QUEUEDATA_LENGTH;
        private long SINGLE_METADATA_LENGTH;
        private long SINGLE_PKDATA_LENGTH;

        private long QUEUE_WITHOU_METADATA_LENGTH;
        private long QUEUE_LENGTH;
        
        private long PKDATA_LENGTH;
        private long DATA_FILE_LENGTH;

        /// <summary>
        /// Maps each claimed key to a view over its own block; head and tail offsets are relative
        /// to the start of that block.
        /// </summary>
        private ConcurrentDictionary<Guid, UnmanagedMemoryAccessor> GuidAccessorDic;

        public MemoryMappedFileQueues(string memoryMappedFileQueuesName, FileMode fileMode, long queueCount, long queueDataCount)
        {
            QUEUE_COUNT = queueCount;

            QUEUEDATA_COUNT = queueDataCount;

            SINGLE_PKDATA_LENGTH = 16;
            SINGLE_METADATA_LENGTH = 16;
            SINGLE_QUEUEDATA_LENGTH = 16;

            // Example: queueCount 2 and queueDataCount 100 give a block of 16 + 1600 = 1616 bytes,
            // a key table of 32 bytes and a file of 32 + 2 × 1616 = 3264 bytes.
            QUEUE_WITHOU_METADATA_LENGTH = QUEUEDATA_COUNT * SINGLE_QUEUEDATA_LENGTH;

            QUEUE_LENGTH = SINGLE_METADATA_LENGTH + QUEUE_WITHOU_METADATA_LENGTH;

            PKDATA_LENGTH = SINGLE_PKDATA_LENGTH * QUEUE_COUNT; 

            DATA_FILE_LENGTH = PKDATA_LENGTH + QUEUE_LENGTH * QUEUE_COUNT;

            GuidAccessorDic = new ConcurrentDictionary<Guid, UnmanagedMemoryAccessor>();

            try
            {
                string path = "";

                var os = Environment.OSVersion;
                if (os.Platform.ToString() == "Unix")
                {
                    path = Environment.CurrentDirectory + @"/data/";
                }
                else
                {
                    path = Environment.CurrentDirectory + @"\data\";
                }

                Directory.CreateDirectory(path);

                LogHelper.Info("=====>创建mappedfile:" + path + memoryMappedFileQueuesName + ".data" + " PKDATA_LENGTH:" + PKDATA_LENGTH + " QUEUE_LENGTH:" + QUEUE_LENGTH + " QUEUE_COUNT:" + QUEUE_COUNT);
                File = MemoryMappedFile.CreateFromFile(path + memoryMappedFileQueuesName + ".data", fileMode, null, DATA_FILE_LENGTH);
                PkDataAccessor = File.CreateViewAccessor(0, PKDATA_LENGTH);

                // Rebuilds the key-to-view map from the keys already stored in the file, so rings
                // created by an earlier run are found again; an empty Guid marks a free slot.
                for (int i = 0; i < QUEUE_COUNT; i++)
                {
                    var mapAccessor = File.CreateViewAccessor(PKDATA_LENGTH + i * QUEUE_LENGTH, QUEUE_LENGTH);
                    PkDataAccessor.Read(i * SINGLE_METADATA_LENGTH, out Guid guid);
                    if (guid != Guid.Empty)
                    {
                        GuidAccessorDic.TryAdd(guid, mapAccessor);
                    }
                }
            }
            catch (Exception e)
            {
                // Failures are only logged; the object is still constructed without its file
                // views.
                LogHelper.Error("构建MemoryMappedFile错误,文件名称：" + memoryMappedFileQueuesName);
                LogHelper.Error(e);
            }
        }

        /// <summary>
        /// Claims the first free key slot for pk and marks its ring empty by setting head and tail
        /// to the first record offset, 16. Returns false when every slot is taken.
        /// </summary>
        public bool AddQueue(Guid pk)
        {
            for (int i = 0; i < QUEUE_COUNT; i++)
            {
                PkDataAccessor.Read(i * SINGLE_METADATA_LENGTH, out Guid guid);
                if (guid == Guid.Empty)
                {
                    PkDataAccessor.Write(i * SINGLE_METADATA_LENGTH, ref pk);
                    var mapAccessor = File.CreateViewAccessor(PKDATA_LENGTH + i * QUEUE_LENGTH, QUEUE_LENGTH);
                    GuidAccessorDic.TryAdd(pk, mapAccessor);
                    SetHead(pk, SINGLE_METADATA_LENGTH);
                    SetTail(pk, SINGLE_METADATA_LENGTH);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Frees the slot by writing an empty Guid and drops the view; the record bytes stay in the
        /// file. Returns false if pk has no slot.
        /// </summary>
        public bool DeleteQueue(Guid pk)
        {
            for (int i = 0; i < QUEUE_COUNT; i++)
            {
                PkDataAccessor.Read(i * SINGLE_METADATA_LENGTH, out Guid guid);
                if (pk == guid)
                {
                    var newId = Guid.Empty;
                    PkDataAccessor.Write(i * SINGLE_METADATA_LENGTH, ref newId);

                    GuidAccessorDic.Remove(pk, out UnmanagedMemoryAccessor accessor);

                    return true;
                }
            }
            return false;
        }

        [MethodImplAttribute(MethodImplOptions.Synchronized)]
        public void Enqueue(Guid pk, QueueDataObject queueDataObject)
        {
            try
            {

                // A key without a claimed slot is ignored and nothing is written.
                if (GuidAccessorDic.TryGetValue(pk, out UnmanagedMemoryAccessor accessor))
                {
                    var queueData = new QueueData(queueDataObject.TimeStamp, queueDataObject.Value);

                    var tail = GetTail(pk);
                    var head = GetHead(pk);

                    // The record is always written at tail first, and the branches below only move
                    // the offsets; records sit at offsets 16 up to QUEUE_LENGTH − 16.
                    accessor.Write(tail, ref queueData);

                    if (tail >= head)
                    {
                        // Tail was on the last record, so it wraps to 16. If head is at 16, that
                        // wrap would make head equal tail, which reads as empty, so head moves
                        // forward and the oldest record is dropped. Example with room for three
                        // records (block 64): writes at 16, 32 and 48 leave head 32, tail 16 and
                        // two records.
                        if (tail + SINGLE_QUEUEDATA_LENGTH == QUEUE_LENGTH)
                        {
                            if (head == SINGLE_METADATA_LENGTH)
                            {
                                SetHead(pk, SINGLE_METADATA_LENGTH + SINGLE_QUEUEDATA_LENGTH);
                            }
                            SetTail(pk, SINGLE_METADATA_LENGTH);
                        }
                        else
                        {
                            SetTail(pk, tail + SINGLE_QUEUEDATA_LENGTH);
                        }
                    }
                    else
                    {
                        // Tail is one record behind head, so the ring is full. Head moves on one
                        // record, wrapping at the end and dropping the oldest, and tail takes
                        // head's old place.
                        if (head - tail == SINGLE_QUEUEDATA_LENGTH)
                        {
                            if (head + SINGLE_QUEUEDATA_LENGTH == QUEUE_LENGTH)
                            {
                                SetHead(pk, SINGLE_METADATA_LENGTH);
                            }
                            else
                            {
                                SetHead(pk, head + SINGLE_QUEUEDATA_LENGTH);
                            }
                            SetTail(pk, tail + SINGLE_QUEUEDATA_LENGTH);
                        }
                        else
                        {
                            SetTail(pk, tail + SINGLE_QUEUEDATA_LENGTH);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LogHelper.Error(e);
                LogHelper.Error("写入内容：时间戳" + queueDataObject.TimeStamp + "，值" + queueDataObject.Value);
                LogHelper.Error("Head:" + GetHead(pk) + "Tail:" + GetTail(pk));
            }
        }

        [MethodImplAttribute(MethodImplOptions.Synchronized)]
        public QueueDataObject Dequeue(Guid pk)
        {
            // Returns null for an unknown key or an empty ring. Otherwise it reads the record at
            // head and advances head, wrapping to 16 after the last record.
            if (GuidAccessorDic.TryGetValue(pk, out UnmanagedMemoryAccessor accessor) && !IsEmpty(pk))
            {
                var head = GetHead(pk);
                accessor.Read(head, out QueueData queueData);

                if (head + SINGLE_QUEUEDATA_LENGTH == QUEUE_LENGTH)
                {
                    SetHead(pk, SINGLE_METADATA_LENGTH);
                }
                else
                {
                    SetHead(pk, head + SINGLE_QUEUEDATA_LENGTH);
                }

                return new QueueDataObject(queueData.TimeStamp, queueData.Value);
            }
            else
                return null;
        }

        /// <summary>
        /// An unknown key reads head and tail as 0 and counts as 0.
        /// </summary>
        public long Count(Guid pk)
        {
            long head = GetHead(pk);
            long tail = GetTail(pk);

            long len = 0;
            if (head <= tail)
            {
                len = (tail - head) / SINGLE_QUEUEDATA_LENGTH;
            }
            else
            {
                // Wrapped case: records run from head to the block end, then from 16 up to tail.
                // Example with block 64, head 48 and tail 32: (64 − 48)/16 = 1 plus (32 − 16)/16 =
                // 1 gives 2.
                tail -= SINGLE_METADATA_LENGTH;

                long lenBeforeHead = (QUEUE_LENGTH - head) / SINGLE_QUEUEDATA_LENGTH;
                long lenBeforeTail = (tail) / SINGLE_QUEUEDATA_LENGTH;


                len = lenBeforeHead + lenBeforeTail;

            }

            return len;
        }

        /// <summary>
        /// Copies all waiting records in order from head to tail without moving head; an unknown
        /// key gives an empty list.
        /// </summary>
        public List<QueueDataObject> BatchPeek(Guid pk)
        {
            List<QueueDataObject> queues = new List<QueueDataObject>();
            if (GuidAccessorDic.TryGetValue(pk, out UnmanagedMemoryAccessor accessor))
            {
                var head = GetHead(pk);
                var tail = GetTail(pk);

                long len = 0;
                QueueData[] queueDatas;
                if (head <= tail)
                {
                    len = (tail - head) / SINGLE_QUEUEDATA_LENGTH;
                    queueDatas = new QueueData[len];
                    accessor.ReadArray(head, queueDatas, 0, (int)len);
                }
                else
                {
                    tail -= SINGLE_METADATA_LENGTH;

                    long lenBeforeHead = (QUEUE_LENGTH - head) / SINGLE_QUEUEDATA_LENGTH;
                    long lenBeforeTail = (tail) / SINGLE_QUEUEDATA_LENGTH;

                    len = lenBeforeHead + lenBeforeTail;
                    queueDatas = new QueueData[len];
                    accessor.ReadArray(head, queueDatas, 0, (int)lenBeforeHead);
                    accessor.ReadArray(SINGLE_METADATA_LENGTH, queueDatas, (int)lenBeforeHead, (int)lenBeforeTail);
                }

                foreach (var item in queueDatas)
                {
                    queues.Add(new QueueDataObject(item.TimeStamp, item.Value));
                }
            }


            return queues;
        }

        /// <summary>
        /// Head equal to tail means empty; this holds for unknown keys too, where both read as 0.
        /// </summary>
        public bool IsEmpty(Guid pk)
        {
            long head = GetHead(pk);
            long tail = GetTail(pk);

            if (head == tail)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Scans the key table in the file rather than the in-memory map.
        /// </summary>
        public bool IsExist(Guid pk)
        {
            for (int i = 0; i < QUEUE_COUNT; i++)
            {
                PkDataAccessor.Read(i * SINGLE_PKDATA_LENGTH, out Guid guid);
                if (guid == pk)
                {
                    return true;
                }
            }

            return false;
        }

        private long GetHead(Guid pk)
        {
            if (GuidAccessorDic.TryGetValue(pk, out UnmanagedMemoryAccessor accessor))
            {
                // The header is read whole as a QueueMetaData: Head is the long at offset 0 and
                // Tail the long at offset 8, which is where SetTail writes.
                accessor.Read(0, out QueueMetaData metaData);
                return metaData.Head;
            }
            else
                return 0;
        }

        private void SetHead(Guid pk, long head)
        {
            if (GuidAccessorDic.TryGetValue(pk, out UnmanagedMemoryAccessor accessor))
            {
                accessor.Write(0, ref head);
            }
        }

        private long GetTail(Guid pk)
        {
            if (GuidAccessorDic.TryGetValue(pk, out UnmanagedMemoryAccessor accessor))
            {
                accessor.Read(0, out QueueMetaData metaData);
                return metaData.Tail;
            }
            else
                return 0;
        }

        private void SetTail(Guid pk, long tail)
        {
            if (GuidAccessorDic.TryGetValue(pk, out UnmanagedMemoryAccessor accessor))
            {
                accessor.Write(Marshal.SizeOf<long>(), ref tail);
            }

        }
    }

    /// <summary>
    /// Layout of each block's 16-byte header; its field order must match the offsets used by
    /// SetHead (0) and SetTail (8).
    /// </summary>
    public struct QueueMetaData
    {
        public long Head { get; set; }

        public long Tail { get; set; }

        public QueueMetaData(long head, long tail)
        {
            Head = head;
            Tail = tail;
        }
    }

    /// <summary>
    /// One 16-byte record as stored in the ring: a long timestamp, then a double value.
    /// </summary>
    public struct QueueData
    {
        public long TimeStamp { get; set; }

        public double Value { get; set; }

        public QueueData(long timeStamp, double value)
        {
            TimeStamp = timeStamp;
            Value = value;
        }
    }

    public class QueueDataObject
    {
        public long TimeStamp { get; set; }

        public double Value { get; set; }

        public QueueDataObject(long timeStamp, double value)
        {
            TimeStamp = timeStamp;
            Value = value;
        }
    }


}
