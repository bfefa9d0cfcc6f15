/*
 * Keeps a fixed-size, file-backed buffer of timestamped float samples for each Guid key, all
 * stored in one memory-mapped file in a data folder under the working directory. The file is an
 * array of equal slots, and each slot holds a QueueMetaData header followed by an entity area
 * split into two halves, which Enqueue fills in turn and switches between when one half is full.
 * The constructor maps the file, and reload then matches the slots already on disk against the
 * requested keys, registers one accessor per live key in GuidAccessorDic, and gives free or new
 * slots to new keys. Every other public method looks the key up in that dictionary and does
 * nothing, or returns false or null, when the key is absent. GetDataAreaData hands out a filled
 * inactive half once and marks it consumed, while GetAllData reads the current contents without
 * changing any pointer.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Ixvino.IMR;

namespace IMR.Archive
{
    /// <summary>
    /// Slot layout: slot i begins at byte i * QUEUE_LENGTH. The header setters write DataArea at
    /// offset 16, MMFIndex at 18, Head at 20, FirstTail at 24, SecondTail at 28, FirstTimeStamp at
    /// 32 and SecondTimeStamp at 40. Head and both tails are byte offsets inside the slot, not item
    /// counts. Example with queueLength 100 and 8-byte items: the entity area is 800 bytes, the
    /// first half starts at META_DATA_LENGTH, the second starts 400 bytes later, and the slot ends
    /// at META_DATA_LENGTH + 800.
    /// </summary>
    public class MemoryMappedFileQueues
    {
        /// <summary>
        /// 队列项数据占位
        /// </summary>
        private readonly int ENTITY_DATA_LENGTH = Marshal.SizeOf(typeof(QueueEntityData));

        /// <summary>
        /// 队列数据区第一个开始位置
        /// </summary>
        private readonly int ENTITY_DATAAREA_FIRST_BEGINPOSITION = Marshal.SizeOf(typeof(QueueMetaData));

        /// <summary>
        /// 队列项数据区长度
        /// </summary>
        private readonly int ENTITY_DATAAREA_LENGTH ;

        /// <summary>
        /// 队列数据区第二个开始位置
        /// </summary>
        private readonly int ENTITY_DATAAREA_SECOND_BEGINPOSITION ;

        /// <summary>
        /// 队列元数据占位
        /// </summary>
        private readonly int META_DATA_LENGTH = Marshal.SizeOf(typeof(QueueMetaData));

        /// <summary>
        /// 数据区标记位置
        /// </summary>
        private readonly int META_DATAAREA_POSITION = Marshal.SizeOf(typeof(Guid));

        /// <summary>
        /// MMF索引位置
        /// </summary>
        private readonly int META_MMFINDEX_POSITION = Marshal.SizeOf(typeof(Guid)) + Marshal.SizeOf(typeof(UInt16));

        /// <summary>
        /// 队头指针
        /// </summary>
        private readonly int META_HEAD_POSITION = Marshal.SizeOf(typeof(Guid)) + Marshal.SizeOf(typeof(int));

        /// <summary>
        /// 第一个队位指针
        /// </summary>
        private readonly int META_FIRSTTAIL_POSITION = Marshal.SizeOf(typeof(Guid)) + Marshal.SizeOf(typeof(int)) * 2;

        /// <summary>
        /// 第二个队列指针
        /// </summary>
        private readonly int META_SECONDTAIL_POSITION = Marshal.SizeOf(typeof(Guid)) + Marshal.SizeOf(typeof(int)) * 3;

        /// <summary>
        /// 第一个时间偏移计数
        /// </summary>
        private readonly int META_FIRSTTIMESTAMP_POSITION = Marshal.SizeOf(typeof(Guid)) + Marshal.SizeOf(typeof(int)) * 4;

        /// <summary>
        /// 第二个时间偏移计数
        /// </summary>
        private readonly int META_SECONDTIMESTAMP_POSITION = Marshal.SizeOf(typeof(Guid)) + Marshal.SizeOf(typeof(int)) * 4 + Marshal.SizeOf(typeof(long));

        /// <summary>
        /// 存储所有变量队列的MemoryMappedFile
        /// </summary>
        public MemoryMappedFile MMFile;

        /// <summary>
        /// 最多容纳队列数量（包括废弃在内）
        /// </summary>
        private readonly ushort QUEUE_COUNT ;

        /// <summary>
        /// 队列长度
        /// </summary>
        private readonly int QUEUE_LENGTH;

        /// <summary>
        /// 每个固定元素数量
        /// </summary>
        private readonly int QUEUE_ENTITY_DATA_COUNT ;

        /// <summary>
        /// 缓存文件路径
        /// </summary>
        public string Path { get; set; }

        /// <summary>
        /// MemoryMappedFile访问器
        /// </summary>
        private ConcurrentDictionary<Guid, UnmanagedMemoryAccessor> GuidAccessorDic = new ConcurrentDictionary<Guid, UnmanagedMemoryAccessor>();
     

        public MemoryMappedFileQueues(string memoryMappedFileQueuesName, List<Guid> queuePKs, int queueLength)
        {
            // QUEUE_COUNT and every slot index are UInt16, so more keys than UInt16.MaxValue could
            // not be addressed.
            if (queuePKs.Count > UInt16.MaxValue)
            {
                throw new Exception(string.Format("一个缓存文件最多容纳{0}个变量", UInt16.MaxValue));
            }

            QUEUE_COUNT = (UInt16)queuePKs.Count;
            QUEUE_ENTITY_DATA_COUNT = queueLength;
            ENTITY_DATAAREA_LENGTH = ENTITY_DATA_LENGTH * queueLength;
            // The halves split the entity area by bytes, so each half holds queueLength / 2 items,
            // for example 50 when queueLength is 100.
            ENTITY_DATAAREA_SECOND_BEGINPOSITION = ENTITY_DATAAREA_FIRST_BEGINPOSITION + ENTITY_DATAAREA_LENGTH / 2;
            QUEUE_LENGTH = META_DATA_LENGTH + ENTITY_DATAAREA_LENGTH;
            // The file needs one slot per requested key. Keys get slots by position, not by their
            // order in the list.
            int fileLength = QUEUE_COUNT * QUEUE_LENGTH;
            try
            {
                var os = Environment.OSVersion;
                // Only the path separator depends on the platform. Both branches place the file in
                // a data folder under the current directory.
                if (os.Platform.ToString() == "Unix")
                {
                    Path = Environment.CurrentDirectory + "/data/";
                }
                else
                {
                    Path = Environment.CurrentDirectory + "\\data\\";
                }
                // CreateDirectory does nothing when the folder already exists, so a restart reuses
                // the same file.
                Directory.CreateDirectory(Path);
                string filepath = Path + memoryMappedFileQueuesName + ".data";
                // existfileLength stays 0 for a new file, and reload treats 0 as a first creation.
                long existfileLength=0;
                if (File.Exists(filepath))
                {
                    FileInfo info = new FileInfo(filepath);
                    existfileLength = info.Length;
                    // Passing the larger capacity grows the existing file so that every requested
                    // key can get a slot, and the old slots keep their bytes.
                    if (fileLength > existfileLength)
                    {
                        MMFile = MemoryMappedFile.CreateFromFile(filepath, FileMode.OpenOrCreate, null, fileLength);
                    }
                    else
                    {
                        // Capacity 0 maps the file at its current length, so a file longer than
                        // needed keeps its extra slots. reload still scans those slots.
                        MMFile = MemoryMappedFile.CreateFromFile(filepath, FileMode.OpenOrCreate, null, 0);
                    }
                }
                else
                {
                    MMFile = MemoryMappedFile.CreateFromFile(filepath, FileMode.OpenOrCreate, null, fileLength);
                }
                // reload needs MMFile to be mapped first, because it creates a view accessor for
                // every slot.
                reload(queuePKs, existfileLength, fileLength);
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown. The caller still gets the instance, and
                // MMFile can be null if mapping failed.
                LogHelper.Error("构建MemoryMappedFile错误,文件名称：" + memoryMappedFileQueuesName);
                LogHelper.Error(ex);
            }
        }

        /// <summary>
        /// 重新加载
        /// </summary>
        private void reload(List<Guid> queuePKs, long existFileLength, long fileLength)
        {
            // Runs in two passes. The first pass scans the slots on disk, registers the requested
            // keys it finds, and collects reusable slot indexes. The second pass gives slots to
            // the requested keys that were not found, using a strategy chosen by how the old file
            // size compares with the size needed now.
            try
            {
                // These timestamps only feed the Console timing messages.
                long oldtimestamp = DateTimeOffset.Now.ToUnixTimeMilliseconds();
                // Holds the indexes of reusable slots in ascending file order, so new keys take
                // the lowest free slots first.
                Queue<UInt16> deleteQueue = new Queue<ushort>();
                //递归读取MemoryMappedFile文件 如果已存在变量PK 则加载到字典，否则删除
                for (UInt16 i = 0; i < Math.Max(QUEUE_COUNT, existFileLength / QUEUE_LENGTH); i++)
                {
                    //Accessor
                    MemoryMappedViewAccessor accessor = MMFile.CreateViewAccessor(i * QUEUE_LENGTH, QUEUE_LENGTH);
                    //更新MMF索引
                    SetMMFIndex(accessor, i);
                    //从文件读取PK
                    Guid pk;
                    // The scan covers max(QUEUE_COUNT, old slot count) slots. It stamps each
                    // slot's index into its header before reading, so the MMFIndex read back below
                    // always equals i. The PK sits at offset 0 of the slot.
                    accessor.Read<Guid>(0, out pk);
                    if (pk != Guid.Empty)
                    {
                        //是否存在该变量
                        if (queuePKs.Contains(pk))
                        {
                            //如果存在则加载到字典
                            GuidAccessorDic.TryAdd(pk, accessor);
                        }
                        else
                        {//不存在则加入删除队列
                            // A slot whose key is no longer requested becomes available for a new
                            // key in the second pass.
                            deleteQueue.Enqueue(GetMetaData(accessor).MMFIndex);
                            //从缓存删除
                           DeleteQueue(pk);
                        }
                    }
                    else
                    {
                        // An empty PK marks a slot that was never used or was cleared by
                        // DeleteQueue.
                        deleteQueue.Enqueue(GetMetaData(accessor).MMFIndex);
                    }
                }    
                Console.WriteLine(string.Format("递归删除队列共{0}",deleteQueue.Count));
                long newtimestamp = DateTimeOffset.Now.ToUnixTimeMilliseconds();
                Console.WriteLine(string.Format("递归读取MemoryMappedFile文件 如果已存在变量PK 则加载到字典，用时{0}",newtimestamp - oldtimestamp));

                //然后找出新增的变量，依次添加到MemoryMappedFile变量队列中
                oldtimestamp = DateTimeOffset.Now.ToUnixTimeMilliseconds();
                // Example: an old file of 10 slots with 8 keys requested now takes this branch,
                // and missing keys are placed only into slots freed by the scan.
                if (existFileLength > fileLength&&existFileLength>0)
                {//当原MemoryMappedFile已存放变量超过现在变量大小
                 //直接用原MemoryMappedFile 接着添加新添队列
                    foreach (var pk in queuePKs)
                    {
                        UnmanagedMemoryAccessor accessor;
                        GuidAccessorDic.TryGetValue(pk, out accessor);
                        if (accessor == null)
                        {
                            // When no reusable slot is left, the key gets no slot and is not
                            // registered, so IsExist returns false for it and Enqueue ignores it.
                            if (deleteQueue.Count>0)
                            {
                                updateQueue(deleteQueue.Dequeue(), pk);
                            }
                        }
                    }
                }
                else if (existFileLength < fileLength && existFileLength > 0)
                {//当原MemoryMappedFile已存放变量小于现在变量大小
                 //把原MemoryMappedFile剩余个空间继续添加新的变量队列

                    int newQueueIndex = -1;
                    // Growth branch. The scan ran up to QUEUE_COUNT, so slots past the old end
                    // that read an empty PK are already in deleteQueue and are handed out from
                    // there first.
                    foreach (var pk in queuePKs)
                    {
                        UnmanagedMemoryAccessor accessor;
                        GuidAccessorDic.TryGetValue(pk, out accessor);
                        if (accessor == null)
                        {
                            if (deleteQueue.Count > 0)
                            {
                                updateQueue(deleteQueue.Dequeue(), pk);
                            }
                            else
                            {
                                // -1 means AddQueue has not been called yet in this loop. AddQueue
                                // takes a byte offset, and existFileLength is the byte where the
                                // old file ended, which is the first slot past it.
                                if (newQueueIndex== -1)
                                {
                                    newQueueIndex = AddQueue(existFileLength, pk);
                                }
                                else
                                {
                                    updateQueue((UInt16)newQueueIndex, pk);
                                    newQueueIndex = newQueueIndex + 1;
                                }
                            }
                        }                    
                    }
                }
                else if (existFileLength == fileLength && existFileLength > 0)
                {//当原MemoryMappedFile已存放变量等于于现在变量大小
                 //把原MemoryMappedFile已删除变量重新利用起来
                    int newQueueIndex = -1;
                    // Same-size branch: missing keys only take freed slots. The value assigned to
                    // newQueueIndex here is not read afterwards.
                    foreach (var pk in queuePKs)
                    {
                        UnmanagedMemoryAccessor accessor;
                        GuidAccessorDic.TryGetValue(pk, out accessor);
                        if (accessor == null)
                        {
                            if (deleteQueue.Count > 0)
                            {
                                newQueueIndex = updateQueue(deleteQueue.Dequeue(), pk);
                            }
                        }
                    }
                }
                else if (existFileLength == 0)
                {//如果是第一次新建MemoryMappedFile文件，则重新构建所有变量队列
                    // First creation: keys go to slots 0, 1, 2 and so on in list order.
                    // deleteQueue, which the scan filled with every empty slot, is not consulted.
                    UInt16 i = 0;
                    foreach (var pk in queuePKs)
                    {
                        updateQueue(i, pk);
                        i++;
                    }
                }
                newtimestamp = DateTimeOffset.Now.ToUnixTimeMilliseconds();
                Console.WriteLine(string.Format("如果可以从字典中以PK获取则代表不是新添变量，否则需要添加队列，用时{0}, 共有accessor{1}", newtimestamp - oldtimestamp, GuidAccessorDic.Count));
            }
            catch (Exception ex)
            {
                // A failure here leaves GuidAccessorDic with whatever keys were registered before
                // the exception.
                LogHelper.Error(">>>>>>>>>>Reload MemoryMappedFile错误");
                LogHelper.Error(ex);
            }
        }

        /// <summary>
        /// 是否存在
        /// </summary>
        public bool IsExist(Guid pk)
        {
            // True only for keys that received a slot in reload or AddQueue and have not been
            // removed by DeleteQueue.
            UnmanagedMemoryAccessor accessor;
            if (GuidAccessorDic.TryGetValue(pk, out accessor))
            {
                return true;
            }
            else
            {
                return false;
            }
        }
         
        /// <summary>
        /// 创建新的队列
        /// </summary>
        public UInt16 AddQueue(long beginPosition,Guid pk)
        {
            // beginPosition is a byte offset into the file, not a slot index. The method writes
            // the PK, sets DataArea to 0 and places Head and FirstTail at the first half and
            // SecondTail at the second half. It writes neither MMFIndex nor the timestamps, so the
            // index it returns is whatever the header already held (reload stamps it for every
            // slot it scans).
            MemoryMappedViewAccessor accessor;
            accessor = MMFile.CreateViewAccessor(beginPosition, QUEUE_LENGTH);
            accessor.Write<Guid>(0, ref pk);
            //2.更新数据区
            SetDataArea(accessor, 0);
            //4.更新队头指针
            SetHead(accessor, ENTITY_DATAAREA_FIRST_BEGINPOSITION);
            //5.更新第一个队尾
            SetFristTail(accessor, ENTITY_DATAAREA_FIRST_BEGINPOSITION);
            //6更新第二个队尾
            SetSecondTail(accessor, ENTITY_DATAAREA_SECOND_BEGINPOSITION);
            // TryAdd keeps an existing entry, so a key that is already registered keeps its
            // earlier accessor.
            GuidAccessorDic.TryAdd(pk, accessor);
            return GetMetaData(accessor).MMFIndex;
        }

        /// <summary>
        /// 创建新的队列
        /// </summary>
        public bool AddQueue(Guid pk)
        {
            // Claims the first slot among the first QUEUE_COUNT slots whose PK is empty and
            // returns false when every slot is taken. It never extends the file. Unlike the other
            // initialisers, it also writes the slot's MMFIndex.
            for (UInt16 i = 0; i < QUEUE_COUNT; i++)
            {
                MemoryMappedViewAccessor accessor;
                accessor = MMFile.CreateViewAccessor(i * QUEUE_LENGTH, QUEUE_LENGTH);
                Guid pkTmp;
                accessor.Read<Guid>(0, out pkTmp);
                if (pkTmp == Guid.Empty)
                {
                    //1.更新主键名称
                    accessor.Write<Guid>(0, ref pk);
                    //2.更新数据区
                    SetDataArea(accessor, 0);
                    //3.更新MMF索引
                    SetMMFIndex(accessor, i);
                    //4.更新队头指针
                    SetHead(accessor, ENTITY_DATAAREA_FIRST_BEGINPOSITION);
                    //5.更新第一个队尾
                    SetFristTail(accessor, ENTITY_DATAAREA_FIRST_BEGINPOSITION);
                    //6.更新第二个队尾
                    SetSecondTail(accessor, ENTITY_DATAAREA_SECOND_BEGINPOSITION);
                    GuidAccessorDic.TryAdd(pk, accessor);
                    return true;
                }
            }
            // Slots beyond QUEUE_COUNT, which can exist when the old file was longer, are not
            // searched.
            return false;
        }

        /// <summary>
        /// 更新指定位置队列主键
        /// </summary>
        public UInt16 updateQueue(UInt16 mmfIndex,Guid pk)
        {
            // Reinitialises the slot at index mmfIndex for key pk. Its old entity bytes stay in
            // place, but both tails now point at their half's start, so readers see the slot as
            // empty. The timestamps are left as they were. Enqueue overwrites the active half's
            // timestamp on the first item, because Head then equals that tail.
            MemoryMappedViewAccessor accessor;
            accessor = MMFile.CreateViewAccessor(mmfIndex * QUEUE_LENGTH, QUEUE_LENGTH);
            //1.更新主键名称
            accessor.Write<Guid>(0, ref pk);
            //2.更新数据区
            SetDataArea(accessor, 0);
            //4.更新队头指针
            SetHead(accessor, ENTITY_DATAAREA_FIRST_BEGINPOSITION);
            //5.更新第一个队尾
            SetFristTail(accessor, ENTITY_DATAAREA_FIRST_BEGINPOSITION);
            //6.更新第二个队尾
            SetSecondTail(accessor, ENTITY_DATAAREA_SECOND_BEGINPOSITION);
            GuidAccessorDic.TryAdd(pk, accessor);
            return GetMetaData(accessor).MMFIndex;
        }

        /// <summary>
        /// 删除队列
        /// </summary>
        public bool DeleteQueue(Guid pk)
        {
            //1.先找到并删除队长缓存
            bool r=GuidAccessorDic.TryGetValue(pk,out UnmanagedMemoryAccessor accessor);
            // Clears every header field except MMFIndex and drops the key from the dictionary.
            // reload and AddQueue(Guid) then treat the empty PK as a free slot. The entity bytes
            // are not cleared. Returns false when the key is not registered.
            if (r)
            {
                //2.清除队列主键
                Guid emptyPK = Guid.Empty;
                accessor.Write<Guid>(0, ref emptyPK);
                //3.清除区域
                SetDataArea(accessor, 0);
                //4.清除队头指针
                SetHead(accessor, 0);
                //5.清除第一个队尾
                SetFristTail(accessor, 0);
                //6.清除第二个队尾
                SetSecondTail(accessor, 0);
                //7.清除第一个队开始时间计数
                SetFirstTimeStamp(accessor, 0);
                //8.清除第二个队开始时间计数
                SetSecondTimeStamp(accessor, 0);
                //9.删除缓存队列
                GuidAccessorDic.TryRemove(pk,out UnmanagedMemoryAccessor removedAccessor);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Synchronized locks on this instance, so Enqueue calls and GetDataAreaData calls on the
        /// same object cannot interleave.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void Enqueue(Guid pk, QueueData queueData)
        {
            // A null item, or a key that has no slot, is ignored without error.
            if (queueData == null) return;
            bool r = GuidAccessorDic.TryGetValue(pk, out UnmanagedMemoryAccessor accessor);
            if (r)
            {
                // dataArea is read once. After the first branch switches to area 1, the second if
                // still sees 0, so each call writes exactly one item.
                UInt16 dataArea = GetMetaData(accessor).DataArea;
                int head = GetMetaData(accessor).Head;
                if (dataArea == 0)//往第一数据区添加数据
                {
                    //1.找到第一个队尾
                    if (GetMetaData(accessor).FirstTail == ENTITY_DATAAREA_SECOND_BEGINPOSITION)
                    {
                        // FirstTail at the second half's start means half 1 is full and
                        // GetDataAreaData has not reset it. Resetting it here means new items
                        // overwrite the older data from the start.
                        SetFristTail(accessor, ENTITY_DATAAREA_FIRST_BEGINPOSITION);
                    }

                    // Head equals FirstTail only when the write lands at the half's start, so the
                    // first item of each pass becomes the half's base timestamp.
                    if (head == GetMetaData(accessor).FirstTail)
                    {
                        SetFirstTimeStamp(accessor, queueData.TimeStamp);
                    }
                    //计算时间偏移
                    int tsSlot = GetTimeSlot(accessor, queueData.TimeStamp);
                    //2.添加时间偏移和数据
                    QueueEntityData entity = new QueueEntityData(tsSlot, (float)queueData.Value);
                    // The item stores the result of GetTimeSlot, which is TimeStamp minus the
                    // active half's base timestamp cast to int, so the difference must fit in an
                    // int. Example: base 1000 and item 1250 give slot 250. Value must hold a boxed
                    // float, because unboxing any other boxed type with (float) throws
                    // InvalidCastException.
                    accessor.Write<QueueEntityData>(GetMetaData(accessor).FirstTail, ref entity);
                    //3.更改第一个队列数据区队尾
                    SetFristTail(accessor, GetMetaData(accessor).FirstTail + ENTITY_DATA_LENGTH);
                    // Example with queueLength 100: after the 50th write, FirstTail reaches the
                    // second half's start, and Head and DataArea move writing to half 2.
                    if (GetMetaData(accessor).FirstTail == ENTITY_DATAAREA_SECOND_BEGINPOSITION)
                    {
                        SetHead(accessor, ENTITY_DATAAREA_SECOND_BEGINPOSITION);
                        SetDataArea(accessor, 1);
                    }
                }
                if (dataArea == 1)//往第二数据区添加数据
                {
                    //1.找到第二个队尾                  
                    if (GetMetaData(accessor).SecondTail == ENTITY_DATAAREA_LENGTH + META_DATA_LENGTH)
                    {
                        // The slot ends at META_DATA_LENGTH + ENTITY_DATAAREA_LENGTH. A SecondTail
                        // there means half 2 is full and was not drained, so writing starts over
                        // it.
                        SetSecondTail(accessor, ENTITY_DATAAREA_SECOND_BEGINPOSITION);
                    }

                    // Same rule as for half 1: the first item written at the half's start sets
                    // SecondTimeStamp.
                    if (head == GetMetaData(accessor).SecondTail)
                    {
                        SetSecondTimeStamp(accessor, queueData.TimeStamp);
                    }

                    //计算时间偏移
                    int tsSlot = GetTimeSlot(accessor, queueData.TimeStamp);
                    //2.添加时间偏移和数据
                    QueueEntityData entity = new QueueEntityData(tsSlot, (float)queueData.Value);
                    accessor.Write<QueueEntityData>(GetMetaData(accessor).SecondTail, ref entity);
                    //3.更改第二个队列数据区队尾
                    SetSecondTail(accessor, GetMetaData(accessor).SecondTail + ENTITY_DATA_LENGTH);
                    // A full half 2 sends writing back to half 1 by moving Head and DataArea.
                    if (GetMetaData(accessor).SecondTail == ENTITY_DATAAREA_LENGTH + META_DATA_LENGTH)
                    {
                        SetHead(accessor, ENTITY_DATAAREA_FIRST_BEGINPOSITION);
                        SetDataArea(accessor, 0);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the inactive half only when it is completely full, and then marks it consumed.
        /// Repeated calls therefore return each filled half at most once.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public DequeueArchiveData GetDataAreaData(Guid pk)
        {
            try
            {
                DequeueArchiveData queueArchiveData = new DequeueArchiveData();
                queueArchiveData.PK = pk.ToString();
                bool r = GuidAccessorDic.TryGetValue(pk, out UnmanagedMemoryAccessor accessor);
                // equalSize is the number of items in one half, for example 800 / 2 / 8 = 50 when
                // queueLength is 100.
                int equalSize = ENTITY_DATAAREA_LENGTH / 2 / ENTITY_DATA_LENGTH;
                //当前写入已切换到另一个数据区且前一个数据区写满时，取出前一个数据区的全部数据
                if (r)
                {
                    QueueMetaData queueMetaData = GetMetaData(accessor);

                    QueueEntityData[] entityArr = new QueueEntityData[equalSize];

                    // Half 1 is ready only when writing has moved to half 2 and FirstTail still
                    // sits at the end of half 1.
                    if (queueMetaData.DataArea == 1 && queueMetaData.FirstTail == ENTITY_DATAAREA_SECOND_BEGINPOSITION)
                    {
                        accessor.ReadArray<QueueEntityData>(ENTITY_DATAAREA_FIRST_BEGINPOSITION, entityArr, 0, equalSize);

                        queueArchiveData.Data = entityArr.ToList<QueueEntityData>();
                        queueArchiveData.Count = equalSize;

                        queueArchiveData.Average = entityArr.Select(row => row.Value).Average();
                        queueArchiveData.Max = entityArr.Select(row => row.Value).Max();
                        queueArchiveData.Min = entityArr.Select(row => row.Value).Min();
                        queueArchiveData.StartTimeStamp = queueMetaData.FirstTimeStamp;
                        // Absolute time of the last item is the half's base plus that item's
                        // offset, for example 1000 + 4900 = 5900.
                        queueArchiveData.LastTimeStamp = queueMetaData.FirstTimeStamp + entityArr.Last().TimeStampSlot;

                        // Resetting FirstTail marks half 1 as consumed. The next call returns null
                        // until half 1 fills again, and GetAllData stops including it.
                        SetFristTail(accessor, ENTITY_DATAAREA_FIRST_BEGINPOSITION);
                        return queueArchiveData;
                    }
                    // Mirror case: writing is back in half 1 and half 2 is still full.
                    if (queueMetaData.DataArea == 0 && queueMetaData.SecondTail == ENTITY_DATAAREA_LENGTH + META_DATA_LENGTH)
                    {
                        accessor.ReadArray<QueueEntityData>(ENTITY_DATAAREA_SECOND_BEGINPOSITION, entityArr, 0, equalSize);

                        queueArchiveData.Data = entityArr.ToList<QueueEntityData>();
                        queueArchiveData.Count = equalSize;

                        queueArchiveData.Average = entityArr.Select(row => row.Value).Average();
                        queueArchiveData.Max = entityArr.Select(row => row.Value).Max();
                        queueArchiveData.Min = entityArr.Select(row => row.Value).Min();
                        queueArchiveData.StartTimeStamp = queueMetaData.SecondTimeStamp;
                        queueArchiveData.LastTimeStamp = queueMetaData.SecondTimeStamp + entityArr.Last().TimeStampSlot;

                        SetSecondTail(accessor, ENTITY_DATAAREA_SECOND_BEGINPOSITION);
                        return queueArchiveData;
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged, and the method falls through to return null.
                LogHelper.Error(ex.Message, "MMF GetDataArea异常");
            }
            // null also means the key is unknown or no inactive half is full yet.
            return null;
        }

        /// <summary>
        /// 变量出队列
        /// </summary>
        public DequeueArchiveData GetAllData(Guid pk)
        {
            // Reads everything currently held for the key in time order, oldest first. No tail is
            // moved, so the same data can be read again. This method is not marked Synchronized.
            DequeueArchiveData queueArchiveData = new DequeueArchiveData();
            queueArchiveData.PK = pk.ToString();
            bool r = GuidAccessorDic.TryGetValue(pk, out UnmanagedMemoryAccessor accessor);
            if (r)
            {
                QueueMetaData queueMetaData = GetMetaData(accessor);

                QueueEntityData[] entityArr=null;
                int firstTail = queueMetaData.FirstTail;
                int secondTail = queueMetaData.SecondTail;
                long firstTail_TimeStamp = queueMetaData.FirstTimeStamp;
                long secondTail_TimeStamp = queueMetaData.SecondTimeStamp;

                int count = 0;

                // While half 1 is being written, any data in half 2 was written before the switch
                // and is therefore older.
                if (queueMetaData.DataArea == 0)
                {
                    //第二个数据区全满
                    if (queueMetaData.SecondTail == ENTITY_DATAAREA_LENGTH + META_DATA_LENGTH)
                    {
                        LogHelper.Info("MMF获取数据=========================>第1区域：12区域合并数据");
                        // Example with queueLength 100 and 10 items in half 1: count = 50 + 10 =
                        // 60. Half 2 fills indexes 0 to 49 and half 1 fills indexes 50 to 59.
                        count = QUEUE_ENTITY_DATA_COUNT / 2 + (firstTail - ENTITY_DATAAREA_FIRST_BEGINPOSITION)/ ENTITY_DATA_LENGTH;
                        entityArr = new QueueEntityData[count];

                        accessor.ReadArray<QueueEntityData>(ENTITY_DATAAREA_SECOND_BEGINPOSITION, entityArr, 0, QUEUE_ENTITY_DATA_COUNT / 2);
                        accessor.ReadArray<QueueEntityData>(ENTITY_DATAAREA_FIRST_BEGINPOSITION, entityArr, QUEUE_ENTITY_DATA_COUNT / 2, (firstTail - ENTITY_DATAAREA_FIRST_BEGINPOSITION) / ENTITY_DATA_LENGTH);

                    
                        // Rebases the newer items onto the older half's base. Example: secondTs
                        // 1000, firstTs 6000 and slot 200 give 200 + 6000 - 1000 = 5200, which is
                        // still time 6200.
                        for (int i = QUEUE_ENTITY_DATA_COUNT / 2; i < count; i++)
                        {
                            entityArr[i].TimeStampSlot =(int)(entityArr[i].TimeStampSlot + firstTail_TimeStamp - secondTail_TimeStamp); 
                        }
                        queueArchiveData.StartTimeStamp = secondTail_TimeStamp;
                        queueArchiveData.LastTimeStamp = secondTail_TimeStamp + entityArr.Last().TimeStampSlot;
                    }
                    else
                    {
                        LogHelper.Info("MMF获取数据=========================>第1区域：1区域单独数据");
                        // Only the current half holds data. With count 0, entityArr stays null and
                        // the method returns null.
                        count = (firstTail  - ENTITY_DATAAREA_FIRST_BEGINPOSITION) / ENTITY_DATA_LENGTH;
                        if (count > 0)
                        {
                            entityArr = new QueueEntityData[count];
                            accessor.ReadArray<QueueEntityData>(ENTITY_DATAAREA_FIRST_BEGINPOSITION, entityArr, 0, count);

                            queueArchiveData.StartTimeStamp = firstTail_TimeStamp;
                            queueArchiveData.LastTimeStamp = firstTail_TimeStamp + entityArr.Last().TimeStampSlot;
                        }
                    }
                }

                if (queueMetaData.DataArea == 1)
                {
                    //第一个数据区全满
                    if (queueMetaData.FirstTail == ENTITY_DATAAREA_SECOND_BEGINPOSITION)
                    {
                        LogHelper.Info("MMF获取数据=========================>第2区域：12区域合并数据");
                        // Mirror of the area 0 case: half 1 is older, and the items written so far
                        // in half 2 follow it.
                        count = QUEUE_ENTITY_DATA_COUNT / 2 + (secondTail - ENTITY_DATAAREA_SECOND_BEGINPOSITION) / ENTITY_DATA_LENGTH;
                        entityArr = new QueueEntityData[count];

                        accessor.ReadArray<QueueEntityData>(ENTITY_DATAAREA_FIRST_BEGINPOSITION, entityArr, 0, QUEUE_ENTITY_DATA_COUNT / 2);
                        accessor.ReadArray<QueueEntityData>(ENTITY_DATAAREA_SECOND_BEGINPOSITION, entityArr, QUEUE_ENTITY_DATA_COUNT / 2, (secondTail - ENTITY_DATAAREA_SECOND_BEGINPOSITION) / ENTITY_DATA_LENGTH);

                       
                        for (int i = QUEUE_ENTITY_DATA_COUNT / 2; i < count; i++)
                        {
                            // Example: firstTs 1000, secondTs 6000 and slot 200 become 5200,
                            // relative to the half 1 base.
                            entityArr[i].TimeStampSlot = (int)(entityArr[i].TimeStampSlot + secondTail_TimeStamp - firstTail_TimeStamp);
                        }
                        queueArchiveData.StartTimeStamp = firstTail_TimeStamp;
                        queueArchiveData.LastTimeStamp = firstTail_TimeStamp + entityArr.Last().TimeStampSlot;
                    }
                    else
                    {
                        LogHelper.Info("MMF获取数据=========================>第2区域：2区域单独数据");
                        // A half 2 that was drained by GetDataAreaData leaves only these items.
                        count = (secondTail - ENTITY_DATAAREA_SECOND_BEGINPOSITION) / ENTITY_DATA_LENGTH;
                        if (count > 0)
                        {
                            entityArr = new QueueEntityData[count];
                            accessor.ReadArray<QueueEntityData>(ENTITY_DATAAREA_SECOND_BEGINPOSITION, entityArr, 0, count);

                            queueArchiveData.StartTimeStamp = secondTail_TimeStamp;
                            queueArchiveData.LastTimeStamp = secondTail_TimeStamp + entityArr.Last().TimeStampSlot;
                        }
                    }
                }

                // An empty active half gives null rather than a result with Count 0.
                if (entityArr != null)
                {
                    queueArchiveData.PK = pk.ToString();
                    queueArchiveData.Count = count;
                    queueArchiveData.Data = entityArr.ToList<QueueEntityData>();
                    queueArchiveData.Average = entityArr.Select(row => row.Value).Average();
                    queueArchiveData.Max = entityArr.Select(row => row.Value).Max();
                    queueArchiveData.Min = entityArr.Select(row => row.Value).Min();
                    return queueArchiveData;
                }
            }
            return null;
        }
        
        /// <summary>
        /// 计算时间偏移
        /// </summary>
        private int GetTimeSlot(UnmanagedMemoryAccessor accessor, long timeStampNow)
        {
            if (accessor != null)
            {
                // DataArea is stored as UInt16 and only ever set to 0 or 1, so reading it as Int16
                // gives the same value.
                int dataArea = accessor.ReadInt16(META_DATAAREA_POSITION);
                long timestamp = dataArea == 0 ? accessor.ReadInt64(META_FIRSTTIMESTAMP_POSITION) : accessor.ReadInt64(META_SECONDTIMESTAMP_POSITION);
                // Offsets are relative to the active half's base timestamp and are truncated to
                // int.
                int timeStampSlot = (int)(timeStampNow - timestamp);
                return timeStampSlot;
            }
            // -1 is returned only for a null accessor.
            return -1;
        }

        #region 元数据读取设置
        /// <summary>
        /// Reads the whole header as one struct from offset 0. Callers call this again after each
        /// setter to see current values. A null accessor gives an all-default header.
        /// </summary>
        private QueueMetaData GetMetaData(UnmanagedMemoryAccessor accessor)
        {
            if (accessor != null)
            {
                QueueMetaData metaData;
                accessor.Read<QueueMetaData>(0, out metaData);
                return metaData;
            }
            return new QueueMetaData();
        }

        /// <summary>
        /// Each setter writes one header field at its fixed offset, and a null accessor is ignored.
        /// These offsets have to agree with the QueueMetaData field order.
        /// </summary>
        private void SetDataArea(UnmanagedMemoryAccessor accessor, UInt16 dataArea)
        {
            if (accessor != null)
            {
                accessor.Write<UInt16>(META_DATAAREA_POSITION, ref dataArea);
            }
        }

        private void SetMMFIndex(UnmanagedMemoryAccessor accessor, UInt16 mmfIndex)
        {
            if (accessor != null)
            {
                accessor.Write<UInt16>(META_MMFINDEX_POSITION, ref mmfIndex);
            }
        }

        private void SetHead(UnmanagedMemoryAccessor accessor, int head)
        {
            if (accessor != null)
            {
                accessor.Write<int>(META_HEAD_POSITION, ref head);
            }

        }

        private void SetFristTail(UnmanagedMemoryAccessor accessor, int tail)
        {
            if (accessor != null)
            {
                accessor.Write<int>(META_FIRSTTAIL_POSITION, ref tail);
            }
        }
        private void SetSecondTail(UnmanagedMemoryAccessor accessor, int tail)
        {
            if (accessor != null)
            {
                accessor.Write<int>(META_SECONDTAIL_POSITION, ref tail);
            }
        }
        private void SetFirstTimeStamp(UnmanagedMemoryAccessor accessor, long timeStamp)
        {
            if (accessor != null)
            {
                accessor.Write<long>(META_FIRSTTIMESTAMP_POSITION, ref timeStamp);
            }
        }
        private void SetSecondTimeStamp(UnmanagedMemoryAccessor accessor, long timeStamp)
        {
            if (accessor != null)
            {
                accessor.Write<long>(META_SECONDTIMESTAMP_POSITION, ref timeStamp);
            }
        }
        #endregion
    }
    /// <summary>
    /// 缓存文件元数据
    /// </summary>
    public struct QueueMetaData
    {
        /// <summary>
        /// 队列名称
        /// </summary>
        public Guid PK{ get; set; }
        /// <summary>
        /// 数据区
        /// </summary>
        public UInt16 DataArea{ get; set; }
        /// <summary>
        /// 队列索引
        /// </summary>
        public UInt16 MMFIndex{ get; set; }
        /// <summary>
        /// 队列头
        /// </summary>
        public int Head{ get; set; }
        /// <summary>
        /// 第一个队位
        /// </summary>
        public int FirstTail{ get; set; }
        /// <summary>
        /// 第二个队位
        /// </summary>
        public int SecondTail{ get; set; }
        /// <summary>
        /// 第一个队时间偏移开始计数
        /// </summary>
        public long FirstTimeStamp{ get; set; }
        /// <summary>
        /// 第二个队时间偏移
        /// </summary>
        public long SecondTimeStamp{ get; set; }

        /// <summary>
        /// The field order and types form the on-disk header layout read by GetMetaData. The
        /// META_*_POSITION constants repeat these offsets by hand, so changing a field means
        /// updating them too.
        /// </summary>
        public QueueMetaData(Guid pk, UInt16 dataArea, UInt16 mmfIndex, int head, int firstTail, int secondTail, long firstTimeStamp, long secondTimeStamp)
        {
            PK = pk;
            DataArea = dataArea;
            MMFIndex = mmfIndex;
            Head = head;
            FirstTail = firstTail;
            SecondTail = secondTail;
            FirstTimeStamp = firstTimeStamp;
            SecondTimeStamp = secondTimeStamp;
        }
    }
    /// <summary>
    /// 缓存文件数据
    /// </summary>
    public struct QueueEntityData
    {
        /// <summary>
        /// 项时间偏移
        /// </summary>
        public int TimeStampSlot{ get; set; }
        /// <summary>
        /// 项数据
        /// </summary>
        public float Value{ get; set; }

        /// <summary>
        /// One stored item: an int time offset and a float, 8 bytes per entry, which sets the size
        /// of each half of the entity area.
        /// </summary>
        public QueueEntityData(int timeStampSlot, float value)
        {
             TimeStampSlot = timeStampSlot;
             Value = value;
        }
    }

    /// <summary>
    /// 普通queueData
    /// </summary>
    public class QueueData
    {
        /// <summary>
        /// TimeStamp must use the same unit that readers add to the stored offsets.
        /// </summary>
        public long TimeStamp { get; set; }
        /// <summary>
        /// Enqueue unboxes this with a cast to float, so it has to hold a boxed float.
        /// </summary>
        public object Value { get; set; }
        public QueueData(long timeStamp, object value)
        {
            TimeStamp = timeStamp;
            Value = value;
        }

        public QueueData()
        {
        }
    }

    /// <summary>
    /// 出队归档model
    /// </summary>
    public class DequeueArchiveData
    {
        /// <summary>
        /// MongoDB document id. Nothing in this class sets it.
        /// </summary>
        public MongoDB.Bson.ObjectId _id { get; set; }

        public string PK { get; set; }

        public long StartTimeStamp { get; set; }

        public long LastTimeStamp { get; set; }

        public int Count { get; set; }

        public float Max { get; set; }

        public float Min { get; set; }

        public float Average { get; set; }

        public List<QueueEntityData> Data { get; set; }

        /// <summary>
        /// Data starts as an empty list, and the read methods replace it with the items they
        /// return.
        /// </summary>
        public DequeueArchiveData()
        {
            Data = new List<QueueEntityData>();
        }

    }
}
