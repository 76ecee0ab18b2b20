/*
 * Keeps pending transfer tasks in memory and in binary journal files, so they can be recovered on
 * the next start. SendTransferTask stores a task, queues it on a linked list for each allowed
 * carrier and appends an entry to the current journal. GetNewTransferTask lets a carrier take the
 * oldest task in its list and unlinks that task from every other list. MarkAsSent, MarkAsDone and
 * CancelTransferTask append done records and delete a journal once all its entries are done, while
 * Cleanup rebuilds everything by replaying the files and then trims the oldest ones. Whenever both
 * semaphores are held, the dictionary lock is taken before the journals lock.
 */
using LanvoTec.Services.ServiceStatus;
using MidaTec;
using LinkTransfer.ServiceStatusReporting;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace MidaTec
{
    public class TransferTask
    {
        /// <summary>
        /// Id starts as Guid.Empty and is the key in every table and journal record.
        /// </summary>
        public Guid Id { get; set; } = Guid.Empty;
        public string Topic { get; set; }
        public string Mime { get; set; }
        public byte[] Data { get; set; }
        /// <summary>
        /// Each task owns its own cancellation source. Cleanup keeps the original object of
        /// in-transit tasks, so a later cancel reaches the token a carrier already holds.
        /// </summary>
        public CancellationTokenSource Cancellation {get;set;} = new CancellationTokenSource();
        /// <summary>
        /// Set by MarkAsSent, and on replay by a done record; replay only requeues tasks where this
        /// is still false.
        /// </summary>
        public bool Sent {get;set;}
        
        /// <summary>
        /// Unix seconds at construction, overwritten from the journal on replay.
        /// </summary>
        public long Created {get; set;} = DateTimeOffset.Now.ToUnixTimeSeconds();
    }
    public class CarrierMap
    {
        public Guid Carrier { get; set; } = Guid.Empty;
        public Guid TransferTaskId { get; set; } = Guid.Empty;
    }
    public class TaskContainer
    {
        /// <summary>
        /// Guards _dictionary, _carrierLists and _emptyTableWaitHandles. SemaphoreSlim is not
        /// reentrant, so code that runs while it is held, such as SendTransferTaskPreLocked and
        /// MarkAsDone, must not take it again.
        /// </summary>
        private readonly SemaphoreSlim _dictionaryLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Guards the journal streams and counters, _journalMap and _inTransit.
        /// </summary>
        private readonly SemaphoreSlim _journalsLock = new SemaphoreSlim(1, 1);
        private readonly ServiceStatus _serviceStatus;

        public TaskContainer(ServiceStatus serviceStatus, ILogger<HttpReceiver> logger)
        {
            this._serviceStatus = serviceStatus;
            this._logger = logger;
            this._inTransit = new HashSet<Guid>();
            this._dictionary = new Dictionary<Guid, TransferTask>();
            this._journalMap = new Dictionary<Guid, int>();
            this._journals = new Dictionary<int, Journal>();
            this._carrierLists = new Dictionary<Guid, LinkedList<Node>>();
            this._emptyTableWaitHandles = new Dictionary<Guid, EventWaitHandle>();
            // Blocks until the journals folder has been replayed. With prelocked false, each
            // recovered task takes both locks through SendTransferTask.
            this.RebuildFromJournal().Wait();
        }
        
        /// <summary>
        /// Reads every journal file except quarantined ones into one table keyed by task id and
        /// renames each parsed file to .old. It then opens a fresh current journal and re-sends
        /// each task that has no done record, which writes the task into the new journal. The .old
        /// files are deleted only at the end, so a crash partway through leaves the earlier data on
        /// disk. prelocked must be true when the caller already holds both locks.
        /// </summary>
        private async Task RebuildFromJournal(bool prelocked = false)
        {
            Dictionary<Guid, (TransferTask, Guid[])> unsent = new Dictionary<Guid, (TransferTask, Guid[])>();
            if (Directory.Exists("journals"))
            {
                foreach(string file in Directory.GetFiles("journals"))
                {
                    if (file.EndsWith(".bad")) { continue; }
                    try
                    {
                        using(FileStream fs = File.Open(file, FileMode.Open))
                        {
                            using(BinaryReader reader = new BinaryReader(fs, Encoding.UTF8, false))
                            {
                                while(reader.BaseStream.Position < reader.BaseStream.Length)
                                {
                                    // An entry record is true, a 16-byte id, an Int64 Created
                                    // value, length-prefixed Topic and Mime, an Int32 data length
                                    // with the data bytes, an Int32 carrier count, then 16 bytes
                                    // per carrier. A done record is false followed by the 16-byte
                                    // id.
                                    bool isEntry = reader.ReadBoolean();
                                    if (isEntry)
                                    {
                                        TransferTask t = new TransferTask(){
                                            Id = new Guid(reader.ReadBytes(16)),
                                            Created = reader.ReadInt64(),
                                            Topic = reader.ReadString(),
                                            Mime = reader.ReadString(),
                                        };
                                        int len = reader.ReadInt32();
                                        t.Data = reader.ReadBytes(len);
                                        len = reader.ReadInt32();
                                        Guid[] carriers = new Guid[len];
                                        for(int i = 0; i < carriers.Length; i++)
                                        {
                                            carriers[i] = new Guid(reader.ReadBytes(16));
                                        }
                                        // The table spans all files, so a later entry with the
                                        // same id replaces an earlier one, and a done record may
                                        // match an entry from a file read before.
                                        unsent[t.Id] = (t, carriers);
                                    }
                                    else
                                    {
                                        Guid id = new Guid(reader.ReadBytes(16));
                                        // An id with no entry read so far throws
                                        // KeyNotFoundException, as does a truncated record, and
                                        // either one sends the whole file to quarantine.
                                        unsent[id].Item1.Sent = true;
                                    }
                                }
                            }
                        }
                        File.Move(file, file + ".old");
                    }
                    catch
                    {
                        // The name gets a local-time suffix in the pattern -yyyy-MM-ddTHH-mm-ss
                        // plus .bad, and .bad files are skipped on every later replay.
                        string target = file + $"-{DateTime.Now.ToString("yyyy-MM-ddTHH-mm-ss")}";
                        _logger.LogError($"Journal file {file} could not be parsed and has been quarantined as {target}.bad");
                        File.Move(file, target + ".bad");
                    }
                }
            }
            else
            {
                Directory.CreateDirectory("journals");
            }
            // The current journal number is not reset here, so after Cleanup the fresh file
            // continues from the existing number. FileMode.Create truncates any file already using
            // that name.
            _journals[_currentJournal] = new Journal(){stream = File.Open("journals/journal." + _currentJournal.ToString(), FileMode.Create), done = 0};
            foreach(var pair in unsent.Values)
            {
                TransferTask t = pair.Item1;
                Guid[] carriers = pair.Item2;
                if (!t.Sent)
                {
                    // Re-sending appends the task to the newly opened journal and requeues it on
                    // its carriers unless it is already in transit.
                    if (prelocked)
                    {
                        SendTransferTaskPreLocked(t, carriers);
                    }
                    else
                    {
                        await SendTransferTask(t, carriers);
                    }
                }
            }
            // The .old files are removed only after every unsent task has been written into the
            // new journals.
            foreach(string file in Directory.GetFiles("journals"))
            {
                if (file.EndsWith(".old")) { File.Delete(file); }
            }
        }

        /// <summary>
        /// Takes both locks in the standard order, then delegates. It returns the task id, or
        /// Guid.Empty when no carriers were given.
        /// </summary>
        public async Task<Guid> SendTransferTask(TransferTask task, Guid[] allowedCarriers)
        {
            await _dictionaryLock.WaitAsync();
            await _journalsLock.WaitAsync();
            try
            {
                return SendTransferTaskPreLocked(task, allowedCarriers);
            }
            finally
            {
                _journalsLock.Release();
                _dictionaryLock.Release();
            }
        }
        
        /// <summary>
        /// The caller must hold both locks. An empty carrier array returns Guid.Empty without
        /// storing or journaling the task. A task already in transit is stored and journaled again
        /// but not requeued, so no carrier is handed it a second time.
        /// </summary>
        public Guid SendTransferTaskPreLocked(TransferTask task, Guid[] allowedCarriers)
        {
            if (allowedCarriers.Length == 0) { return Guid.Empty; }
            Guid taskId = task.Id;
            // Replaces any earlier object with the same id.
            _dictionary[taskId] = task;
            if(!_inTransit.Contains(taskId))
            {
                // references[i] belongs to allowedCarriers[i]. A carrier listed twice gets two
                // nodes in the same list, and both are removed when the task is taken.
                LinkedListNode<Node>[] references = new LinkedListNode<Node>[allowedCarriers.Length];
                Node n = new Node() {Id = taskId, AppearsInList = references};
                int index = 0;
                foreach(var c in allowedCarriers)
                {
                    if (!_carrierLists.TryGetValue(c, out LinkedList<Node>? list))
                    {
                        _carrierLists.Add(c, list = new LinkedList<Node>());
                    }
                    LinkedListNode<Node> nn = new LinkedListNode<Node>(n);
                    references[index] = nn;
                    list.AddLast(nn);
                    if(!_emptyTableWaitHandles.TryGetValue(c, out EventWaitHandle? wh))
                    {
                        // Handles start signalled and are set on every enqueue, which wakes a
                        // waiting GetNewTransferTask for this carrier. Only GetNewTransferTask
                        // resets them.
                        _emptyTableWaitHandles.Add(c, wh = new EventWaitHandle(true, EventResetMode.ManualReset));
                    }
                    wh.Set();
                    index++;
                }
            }
            // The entry goes into the journal that was current before the rotation check. For
            // example, at size 99 this task makes the size 100, the next journal is opened, and
            // this entry is still written to the old one. A journal thus fills to
            // MAX_JOURNAL_ENTRIES, the done count at which MarkAsDone deletes it.
            _journalMap[taskId] = _currentJournal;
            _currentJournalSize++;
            if(_currentJournalSize == MAX_JOURNAL_ENTRIES)
            {
                _currentJournal++;
                _currentJournalSize = 0;                
                _journals[_currentJournal] = new Journal(){stream = File.Open("journals/journal." + _currentJournal.ToString(), FileMode.Create), done = 0};
            }
            // Writes the entry in the layout RebuildFromJournal reads. leaveOpen is true, so
            // disposing the writer keeps the journal stream open.
            using(BinaryWriter writer = new BinaryWriter(_journals[_journalMap[taskId]].stream!, Encoding.UTF8, true))
            {
                writer.Write(true);
                writer.Write(task.Id.ToByteArray());
                writer.Write(task.Created);
                writer.Write(task.Topic);
                writer.Write(task.Mime);
                writer.Write(task.Data.Length);
                writer.Write(task.Data);
                writer.Write(allowedCarriers.Length);
                foreach(Guid id in allowedCarriers)
                {
                    writer.Write(id.ToByteArray());
                }
                writer.Flush();
            }
            
            // Counted once per journaled entry, including entries re-sent during replay.
            _serviceStatus.AddPendingTransferTask();
            return taskId;
        }

        /// <summary>
        /// Returns null if the carrier has never had a task queued, if its handle stays unsignalled
        /// for 500 ms, or if its list turns out to be empty. The lock is released before WaitOne,
        /// so the blocking wait does not hold up enqueuers.
        /// </summary>
        public async Task<TransferTask?> GetNewTransferTask(Guid carrier, CancellationToken stoppingToken)
        {
            EventWaitHandle? waitHandle;
            await _dictionaryLock.WaitAsync();
            try
            {
                // A handle is only created by the first enqueue for this carrier.
                if (!_emptyTableWaitHandles.TryGetValue(carrier, out waitHandle)) { return null; }
            }
            finally
            {
                _dictionaryLock.Release();
            }
            
            if(waitHandle.WaitOne(500))
            {
                await _dictionaryLock.WaitAsync();
                try
                {
                    if (_carrierLists.TryGetValue(carrier, out LinkedList<Node>? list))
                    {
                        if (list.Count != 0)
                        {
                            // Tasks are appended with AddLast, so First is the oldest task queued
                            // for this carrier.
                            LinkedListNode<Node> first = list.First!;
                            // Unlinks the task from every carrier list, so no other carrier can
                            // take it.
                            foreach(LinkedListNode<Node> reference in first.Value.AppearsInList)
                            {
                                reference.List!.Remove(reference);
                            }
                            // Lists of other carriers that the unlinking emptied stay in the table
                            // until those carriers poll and reach the empty branch.
                            if (list.Count == 0)
                            {
                                _carrierLists.Remove(carrier);
                            }
                            await _journalsLock.WaitAsync();
                            try
                            {
                                // Being in transit keeps replay from requeuing the task on
                                // carriers while a carrier holds it, though replay still writes it
                                // to the journal again.
                                _inTransit.Add(first.Value.Id);
                            }
                            finally 
                            {
                                _journalsLock.Release();
                            }
                            return _dictionary[first.Value.Id];
                        }
                        else { _carrierLists.Remove(carrier); }
                    }
                    // Reached only when nothing was taken. After the reset, later calls wait up to
                    // 500 ms until the next enqueue sets the handle again. After the last task is
                    // taken, the handle stays set until one such empty poll.
                    waitHandle.Reset();
                }
                finally
                {
                    _dictionaryLock.Release();
                }
            }

            return null;
        }
        public async Task<TransferTask[]> GetNewTransferTasksBatch(Guid carrier, CancellationToken stoppingToken)
        {
            // Returns zero or one task, taken through GetNewTransferTask.
            if (await GetNewTransferTask(carrier, stoppingToken) is {} task)
            {
                return new TransferTask[] { task };
            }
            else { return new TransferTask[] {}; }
        }

        public async Task<TransferTask?> RetrieveTransferTask(Guid id)
        {
            await _dictionaryLock.WaitAsync();
            try
            {
                // An unknown id throws KeyNotFoundException from the indexer.
                return _dictionary[id];
            }
            finally
            {
                _dictionaryLock.Release();
            }
        }
        /// <summary>
        /// Takes only the journals lock, so it can run while the dictionary lock is held. A done
        /// count reaching MAX_JOURNAL_ENTRIES means every entry in that file is done, so the file
        /// is closed and deleted instead of appended to.
        /// </summary>
        public async Task MarkAsDone(TransferTask task)
        {
            await _journalsLock.WaitAsync();
            try
            {
                this._inTransit.Remove(task.Id);
                // A task that was never journaled, such as one sent with no carriers, throws
                // KeyNotFoundException here.
                int job = _journalMap[task.Id];
                _journals[job].done++;
                if (_journals[job].done == MAX_JOURNAL_ENTRIES)
                {
                    if (_journals[job].stream != null) { _journals[job].stream!.Close(); File.Delete(_journals[job].stream!.Name); }
                    _journals.Remove(job);
                }
                else
                {
                    if (_journals[job].stream != null)
                    {
                        using(BinaryWriter writer = new BinaryWriter(_journals[job].stream!, Encoding.UTF8, true))
                        {
                            // Replay matches this record by id and marks the task sent.
                            writer.Write(false);
                            writer.Write(task.Id.ToByteArray());
                            writer.Flush();
                        }
                    }
                    else
                    {
                        // Cleanup's size cap sets the stream to null.
                        _logger.LogInformation("Journal file deleted by cleanup, ignoring");
                    }
                }
            }
            finally
            {
                _journalsLock.Release();
            }
        }
        public async Task MarkAsSent(TransferTask task)
        {
            // The dictionary lock is held while MarkAsDone takes the journals lock, which keeps
            // the lock order. Sent is set even for cancelled tasks.
            await _dictionaryLock.WaitAsync();
            try
            {
                // A cancelled task was already counted as done when it was cancelled.
                if (!task.Cancellation.IsCancellationRequested)
                {
                    await MarkAsDone(task);
                }
                task.Sent = true;
            }
            finally
            {
                _dictionaryLock.Release();
            }
        }

        /// <summary>
        /// Rebuilds all in-memory state from disk while holding both locks. Streams are closed so
        /// the files can be renamed and re-read, and every table except _inTransit is replaced.
        /// RebuildFromJournal then re-sends unsent tasks into fresh journals, using prelocked true
        /// because the locks are already held.
        /// </summary>
        public async Task Cleanup(ILogger logger)
        {
            await _dictionaryLock.WaitAsync();
            await _journalsLock.WaitAsync();
            try
            {
                foreach(Journal j in _journals.Values)
                {
                    if (j.stream != null)
                    {
                        j.stream.Close();
                    }
                }
                // Flush all internal structures
                Dictionary<Guid, TransferTask> previous = this._dictionary;
                // _inTransit is kept, so tasks a carrier holds are journaled again on replay but
                // not queued again.
                this._dictionary = new Dictionary<Guid, TransferTask>();
                this._journals = new Dictionary<int, Journal>();
                this._journalMap = new Dictionary<Guid, int>();
                this._carrierLists = new Dictionary<Guid, LinkedList<Node>>();
                this._emptyTableWaitHandles = new Dictionary<Guid, EventWaitHandle>();
                await RebuildFromJournal(prelocked: true);
                // Tasks held by a carrier keep their original object, so cancellation reaches them.
                foreach(Guid id in _inTransit)
                {
                    if (_dictionary.ContainsKey(id) && previous.TryGetValue(id, out TransferTask? held))
                    {
                        _dictionary[id] = held;
                    }
                }

                // Rip the ones that didn't get sent yet until we have less than 300mb left
                long sum = 0;
                // Walks the journals newest first and sums their file sizes. With 120, 100, 90 and
                // 50 MB from the current journal back, the sums are 120, 220, 310 and 360 MB, so
                // the last two files are deleted. This loop always keeps the current journal.
                // Tasks from a deleted file stay queued in memory but no longer exist on disk.
                foreach(var oj in _journals.OrderByDescending(kv=>kv.Key))
                {
                    sum += oj.Value.stream!.Length;
                    if (sum > 300_000_000 && oj.Key != _currentJournal)
                    {
                        string filePath = oj.Value.stream!.Name;
                        oj.Value.stream!.Close();
                        // A null stream makes MarkAsDone skip done records for this file.
                        oj.Value.stream = null;
                        logger.LogInformation("More than 300Mb of data stored, deleting oldest unsent data in file " + filePath);
                        File.Delete(filePath);
                    }
                }
            }
            finally
            {
                _journalsLock.Release();
                _dictionaryLock.Release();
            }
        }

        private CancellationTokenSource RetrieveCancellationTokenSource(TransferTask task)
        {
            return task.Cancellation;
        }
        public CancellationToken RetrieveCancellationToken(TransferTask task)
        {
            // Returns the token of the task's own source, which CancelTransferTask trips.
            return RetrieveCancellationTokenSource(task).Token;
        }
        /// <summary>
        /// Returns true only when this call cancelled the task; a task already cancelled or already
        /// sent returns false. An unknown id throws KeyNotFoundException. Cancelling also counts
        /// the task as done in its journal.
        /// </summary>
        public async Task<bool> CancelTransferTask(Guid id)
        {
            await _dictionaryLock.WaitAsync();
            try
            {
                TransferTask t = _dictionary[id];
                if(!t.Cancellation.IsCancellationRequested && !t.Sent)
                {
                    t.Cancellation.Cancel();
                    await MarkAsDone(t);
                    return true;
                }
            }
            finally
            {
                _dictionaryLock.Release();
            }
            return false;
        }

        /// <summary>
        /// Entries per journal file, and the done count at which that file is deleted.
        /// </summary>
        private static int MAX_JOURNAL_ENTRIES = 100;

        /// <summary>
        /// Ids handed to a carrier and not yet marked done.
        /// </summary>
        private HashSet<Guid> _inTransit;
        private Dictionary<Guid, TransferTask> _dictionary;
        private Dictionary<Guid, LinkedList<Node>> _carrierLists;

        private ILogger _logger;
        
        /// <summary>
        /// One manual-reset handle per carrier, signalled while its list may hold tasks.
        /// </summary>
        private Dictionary<Guid, EventWaitHandle> _emptyTableWaitHandles;
        /// <summary>
        /// Maps each task id to the number of the journal holding its latest entry.
        /// </summary>
        private Dictionary<Guid, int> _journalMap;
        private Dictionary<int, Journal> _journals;
        /// <summary>
        /// Number of the journal that new entries go to, stored as journals/journal.&lt;number&gt;.
        /// </summary>
        private int _currentJournal = 1;
        /// <summary>
        /// Entries counted toward the current journal. The next journal opens when this reaches
        /// MAX_JOURNAL_ENTRIES.
        /// </summary>
        private int _currentJournalSize;
    }
}
