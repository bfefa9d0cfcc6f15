/*
 * Acts as an in-memory protocol whose tag values change only through writes. Run gathers every
 * PData of the channel's devices into one list, marks each OK with the current time, raises Alived
 * for each, then blocks the calling thread until the cancellation token fires. AsyncWriteValue
 * matches each incoming tag name against that list by FullName, records the raw object, parses its
 * string form by the item's declared type, sets Quality and raises ValueChanged only when the
 * parsed value differs from the stored one. GetValue returns the same list as an array, so Run
 * must have started before writes or reads find anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Ixvino.IMR.Protocol
{
    public class InnerVariableProtocol : IProtocol, IDisposable
    {
        /// <summary>
        /// Filled by Run from all devices of the channel; List.Find returns the first match, so
        /// with duplicate FullNames only the earliest item is ever written.
        /// </summary>
        private List<PData> lstdata;
        /// <summary>
        /// Created in Run and set only by the cancellation callback, which is what lets Run's wait
        /// return.
        /// </summary>
        private AutoResetEvent resetevent;
        public event PDataReadComplete ReadComplete;
        public event PDataValueChanged ValueChanged;
        public event PDataWriteComplete WriteComplete;

        public event PDataAlived Alived;

        public Guid ChannelPK { get; set; }

        public void AsyncReadValue()
        {
        }
        /// <summary>
        /// Names and values are paired by index. A null array, a length mismatch or an empty list
        /// makes the whole call a no-op with no events, and names with no match are skipped without
        /// notice.
        /// </summary>
        public void AsyncWriteValue(string[] stagnames, object[] ovalues, object serveroperationcontext)
        {
            if (stagnames == null) return;
            if (ovalues == null) return;
            if (stagnames.Length != ovalues.Length) return;
            if (lstdata == null || lstdata.Count == 0) return;
            for (var i = 0; i < stagnames.Length; i++)
            {
                var data = lstdata.Find(row => (row.FullName == stagnames[i]));
                if (data != null)
                {
                    var ovalue = ovalues[i];
                    // RawValue and Timestamp are stored before any parsing, so a value that later
                    // fails to parse, or a null value, still leaves its raw form and time
                    // recorded. A null value changes neither Quality nor Value and raises no
                    // event.
                    data.RawValue = ovalue;
                    data.Timestamp = DateTime.Now;
                    if (ovalue != null)
                    {
                        var svalue = ovalue.ToString();
                        // A type not listed in this switch keeps its previous Quality and Value,
                        // but Alived and WriteComplete below still fire.
                        switch (data.Type)
                        {
                            case ValueTypeEnum.BOOL:
                                bool bvalue;
                                if (bool.TryParse(svalue, out bvalue))
                                {
                                    data.Quality = ReturnQualityEnum.OK;
                                    // Equals(object) on a value type is true only for a boxed
                                    // value of the same type and value. If Value holds some other
                                    // type, the write counts as a change and ValueChanged fires.
                                    if (!bvalue.Equals(data.Value))
                                    {
                                        data.Value = bvalue;
                                        ValueChanged?.Invoke(data);
                                    }
                                }
                                else
                                {
                                    data.Quality = ReturnQualityEnum.WRONG;
                                }
                                break;
                            case ValueTypeEnum.DATE:
                                DateTime dtvalue;
                                if (DateTime.TryParse(svalue, out dtvalue))
                                {
                                    data.Quality = ReturnQualityEnum.OK;
                                    data.Timestamp = DateTime.Now;
                                    if (!dtvalue.Equals(data.Value))
                                    {
                                        data.Value = dtvalue;
                                        ValueChanged?.Invoke(data);
                                    }
                                }
                                else
                                {
                                    data.Quality = ReturnQualityEnum.WRONG;
                                }
                                break;
                            case ValueTypeEnum.BYTE:
                            case ValueTypeEnum.WORD:
                            case ValueTypeEnum.SHORT:
                            case ValueTypeEnum.INT:
                                // BYTE, WORD and SHORT are all parsed as int with no range
                                // narrowing. For example, "70000" written to a BYTE item is marked
                                // OK and stored as the int 70000.
                                int ivalue;
                                if (int.TryParse(svalue, out ivalue))
                                {
                                    data.Quality = ReturnQualityEnum.OK;
                                    data.Timestamp = DateTime.Now;
                                    if (!ivalue.Equals(data.Value))
                                    {
                                        data.Value = ivalue;
                                        ValueChanged?.Invoke(data);
                                    }
                                }
                                else
                                {
                                    data.Quality = ReturnQualityEnum.WRONG;
                                }
                                break;
                            case ValueTypeEnum.FLOAT:
                                float fvalue;
                                // The parse uses the current culture, so for example "1,5" and
                                // "1.5" read differently depending on the machine's decimal
                                // separator; the stored Value is a boxed float.
                                if (float.TryParse(svalue, out fvalue))
                                {
                                    data.Quality = ReturnQualityEnum.OK;
                                    data.Timestamp = DateTime.Now;
                                    if (!fvalue.Equals(data.Value))
                                    {
                                        data.Value = fvalue;
                                        ValueChanged?.Invoke(data);
                                    }
                                }
                                else
                                {
                                    data.Quality = ReturnQualityEnum.WRONG;
                                }
                                break;
                            case ValueTypeEnum.DOUBLE:
                                double dvalue;
                                if (double.TryParse(svalue, out dvalue))
                                {
                                    data.Quality = ReturnQualityEnum.OK;
                                    data.Timestamp = DateTime.Now;
                                    if (!dvalue.Equals(data.Value))
                                    {
                                        data.Value = dvalue;
                                        ValueChanged?.Invoke(data);
                                    }
                                }
                                else
                                {
                                    data.Quality = ReturnQualityEnum.WRONG;
                                }
                                break;
                            case ValueTypeEnum.STRING:
                                // Every non-null value is valid text, so STRING items are always
                                // marked OK. The change test is an ordinal, case-sensitive string
                                // comparison.
                                data.Quality = ReturnQualityEnum.OK;
                                data.Timestamp = DateTime.Now;
                                if (!svalue.Equals(data.Value))
                                {
                                    data.Value = svalue;
                                    ValueChanged?.Invoke(data);
                                }
                                break;
                            case ValueTypeEnum.UINT:
                            // UINT is parsed as ulong as well, so a negative input such as "-1"
                            // fails and is marked WRONG.
                            case ValueTypeEnum.ULONG:
                                ulong ulvalue;
                                if (ulong.TryParse(svalue, out ulvalue))
                                {
                                    data.Quality = ReturnQualityEnum.OK;
                                    data.Timestamp = DateTime.Now;
                                    if (!ulvalue.Equals(data.Value))
                                    {
                                        data.Value = ulvalue;
                                        ValueChanged?.Invoke(data);
                                    }
                                }
                                else
                                {
                                    data.Quality = ReturnQualityEnum.WRONG;
                                }
                                break;
                            case ValueTypeEnum.LONG:
                                long lvalue;
                                if (long.TryParse(svalue, out lvalue))
                                {
                                    data.Quality = ReturnQualityEnum.OK;
                                    data.Timestamp = DateTime.Now;
                                    if (!lvalue.Equals(data.Value))
                                    {
                                        data.Value = lvalue;
                                        ValueChanged?.Invoke(data);
                                    }
                                }
                                else
                                {
                                    data.Quality = ReturnQualityEnum.WRONG;
                                }
                                break;
                        }
                        // These fire for every matched non-null value, whether it parsed, changed
                        // or not, and always after any ValueChanged for the same item.
                        Alived?.Invoke(data);
                        WriteComplete?.Invoke(data);
                    }
                }
            }
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Builds a new array on each call, so callers cannot add items to or remove items from the
        /// internal list.
        /// </summary>
        public PData[] GetValue()
        {
            return lstdata.ToArray();
        }

        /// <summary>
        /// Blocks the calling thread for the life of the channel, so it is meant to run on its own
        /// thread.
        /// </summary>
        public void Run(Channel channel, CancellationTokenSource canceltoken)
        {
            resetevent = new AutoResetEvent(false);
            // If the token is already cancelled, Register runs the callback at once, so the wait
            // below returns right away.
            canceltoken.Token.Register(() => resetevent.Set());

            // Each call replaces the list, so items gathered by an earlier Run are no longer found
            // by writes or returned by GetValue.
            lstdata = new List<PData>();
            foreach (var dev in channel.Devices)
            {
                foreach (var data in dev.Datas)
                {
                    // Every item starts as OK whatever value it already holds, since no source
                    // exists to check it against.
                    data.Quality = ReturnQualityEnum.OK;
                    data.Timestamp = DateTime.Now;
                    lstdata.Add(data);
                    Alived?.Invoke(data);
                }
            }

            // Returns only after the cancellation callback sets the event.
            resetevent.WaitOne();
        }
    }
}
