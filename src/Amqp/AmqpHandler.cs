using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Amazon.S3;
using MongoDB.Bson;
using NationalInstruments.Skyline.FileIngestion.FileIngestionMessages;
using NationalInstruments.Skyline.FileIngestion.Http.V1;
using NationalInstruments.Skyline.FileIngestion.Model;
using NationalInstruments.Skyline.FileIngestion.Store;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Auth;
using NationalInstruments.Skyline.MessageBus.Errors;
using NationalInstruments.Skyline.MessageBus.Interfaces;
using NationalInstruments.Skyline.SkylineUtilities;
using NationalInstruments.Skyline.SkylineUtilities.WebServices;
using File = System.IO.File;
using IOException = System.IO.IOException;
using WebServicesErrorCodes = NationalInstruments.Skyline.SkylineUtilities.WebServicesErrorCodes;

namespace NationalInstruments.Skyline.FileIngestion.Amqp
{
    [SuppressMessage("StyleCop.CSharp.OrderingRules", "SA1210:Using directives should be ordered alphabetically", Justification = "Using directives used for type aliases has to be first in ordering.")]
    internal class AmqpHandler : IDisposable
    {
        #region Fields
        /// <summary>
        /// THe number of threads that will concurrently write Files to disk.
        /// </summary>
        private const int NumWriteThreads = 5;

        /// <summary>
        /// The number of minutes an incomplete <see cref="PartialFile"/> is allowed to remain in the partial files dictionary.
        /// </summary>
        private const int PacketExpirationIntervalMinutes = 60;

        /// <summary>
        /// When a file is being uploaded, the server will flush received packets to disk once the
        /// amount of available data reaches the MaxAvailableByteThreshold.
        /// </summary>
        private const int MinAvailableByteThreshold = 0;
        private const int MaxAvailableByteThreshold = 10485760;

        /// <summary>
        /// The number of milliseconds the server will wait for a client to acknowledge a 
        /// packet when it has requested acknowledgment.
        /// </summary>
        private const int SyncPacketTimeout = 120000;

        /// <summary>
        /// The number of packets that will be sent before the server requests acknowledgment that 
        /// the client has received the packets.
        /// </summary>
        private const int SyncOnPacketInterval = 10;

        /// <summary>
        /// The minimum size a packet can be.
        /// </summary>
        private const int MinPacketSize = 1024; // 1KB

        /// <summary>
        /// The maximum size a packet can be.
        /// </summary>
        private const int MaxPacketSize = 104857600; // 100MB

        /// <summary>
        /// A file that is being downloaded has buffers of read in bytes. Each requester may read
        /// different amounts of bytes depending on the packet size they chose.
        /// For example if the largest MaxPacketSize is 1mb there will be one buffer of 1mb created that
        /// will be reused by all the requesters with 1mb MaxPacketSize.
        /// </summary>
        private readonly Dictionary<int, byte[]> _fileReadBodyPool;

        /// <summary>
        /// Used to retrieve files that are being downloaded.
        /// </summary>
        private readonly FileIngestionStore _fileIngestionStore;

        /// <summary>
        /// Stores files that have received all their packets and are waiting to be written.
        /// </summary>
        private readonly Queue<PartialFile> _filesReadyToWrite; // Semaphore is lock free

        /// <summary>
        /// Stores files that still have packets that haven't been sent to the requester. Read threads use a round robin mechanism
        /// to send packets for the active requesters.
        /// </summary>
        private readonly List<ReceiveRequester> _filesReadyToRead; // Semaphore is lock free

        /// <summary>
        /// Stores a list of the threads that will attempt to write files to disk.
        /// </summary>
        private readonly List<Thread> _workerThreads;

        /// <summary>
        /// Represents files currently being uploaded. Once all their packets have been stored they will be 
        /// added to the <see cref="_filesReadyToWrite"/>.
        /// </summary>
        private readonly Dictionary<BsonObjectId, PartialFile> _partialFiles;

        /// <summary>
        /// Signals the write threads that a file is ready to be written.
        /// </summary>
        private readonly SemaphoreSlim _fileWriteSem;

        /// <summary>
        /// Signals the read thread that a requester is ready to receive packets.
        /// </summary>
        private readonly SemaphoreSlim _fileReadSem;

        /// <summary>
        /// Indicates whether this instance has been disposed.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Cancellation Token sources passed into read and write threads to shut them down.
        /// </summary>
        private readonly CancellationTokenSource _cancellation;

        /// <summary>
        /// Amqp service communicator.
        /// </summary>
        private readonly IAmqpServiceCommunicator _amqpServiceCommunicator;

        /// <summary>
        /// File trace logger.
        /// </summary>
        private readonly ITraceLogger _traceLogger;

        /// <summary>
        /// Trace point for Amqp handler.
        /// </summary>
        private readonly TracePoint _amqpTracePoint;

        /// <summary>
        /// Service identifier sent once with every `FileSendRequest`s recevied.
        /// </summary>
        private readonly string _serviceGroupName;

        /// <summary>
        /// If auth is used this api key will be used to set the default workspaces if a uploaded file does not specify a workspace.
        /// </summary>
        private readonly string _whitelistedApiKey;

        /// <summary>
        /// Used by the when auth is used to look up the global default workspace.
        /// </summary>
        private readonly IUserServicesFacade _userServicesFacade;
        #endregion

        #region Public Methods

        /// <summary>
        /// Initializes a new instance of the <see cref="AmqpHandler"/> class.
        /// </summary>
        /// <param name="amqpServiceCommunicator">The AMQP communication channel.</param>
        /// <param name="serviceGroupName">Name of service group.</param>
        /// <param name="fileIngestionStore">Service for reading and writing file adaptor materials to/from system of record.</param>
        /// <param name="traceLogger">Tracing service.</param>
        /// <param name="userServicesFacadeFactory">Used to create a user services facade.</param>
        /// <param name="whitelistedApiKey">API key that was used to call file ingestion host.</param>
        public AmqpHandler(IAmqpServiceCommunicator amqpServiceCommunicator, string serviceGroupName, FileIngestionStore fileIngestionStore,
            ITraceLogger traceLogger, IUserServicesFacadeFactory userServicesFacadeFactory, string whitelistedApiKey)
        {
            _amqpServiceCommunicator = amqpServiceCommunicator;
            _serviceGroupName = serviceGroupName;
            _fileIngestionStore = fileIngestionStore;
            _traceLogger = traceLogger;
            _amqpTracePoint = _traceLogger.MakeTracePoint("Amqp");
            _partialFiles = new Dictionary<BsonObjectId, PartialFile>();
            _fileWriteSem = new SemaphoreSlim(0, int.MaxValue);
            _filesReadyToWrite = new Queue<PartialFile>(1000);
            _fileReadSem = new SemaphoreSlim(0, int.MaxValue);
            _filesReadyToRead = new List<ReceiveRequester>();
            _fileReadBodyPool = new Dictionary<int, byte[]>();
            _cancellation = new CancellationTokenSource();
            // The facade is null when no factory is given. The workspace lookup later then yields
            // null instead of throwing.
            _userServicesFacade = userServicesFacadeFactory?.CreateWithLongWaitAndRetryPolicy();
            _whitelistedApiKey = whitelistedApiKey;

            // Creating the worker threads must occur last since they access all of the fields.
            _workerThreads = CreateWorkerThreads();

            // Callbacks are registered last, so no message is handled before the worker threads
            // exist.
            RegisterCallbacks();
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Register as callbacks for the messages we care about.
        /// </summary>
        [SuppressMessage("StyleCop.CSharp.MaintainabilityRules", "SA1400:Access modifier should be declared", Justification = "Suppressed to enable code analysis ruleset.  Evaluate and potentially fix.")]
        void RegisterCallbacks()
        {
            _traceLogger.Log(_amqpTracePoint, "Registering AMQP callbacks.");
            _amqpServiceCommunicator.RegisterWorkCallbackForMessage(typeof(FileSendRequest), ReceiveSendFile);
            _amqpServiceCommunicator.RegisterWorkCallbackForMessage(typeof(FileReceiveRoutedMessage), ReceiveReceiveFile);
            _amqpServiceCommunicator.RegisterWorkCallbackForMessage(typeof(FileReceiveRequest), ReceiveReceiveFileRequest);
            _amqpServiceCommunicator.RegisterWorkCallbackForMessage(typeof(FileListAvailableFilesRequest), ReceiveListAvailableFiles);
            _amqpServiceCommunicator.RegisterWorkCallbackForMessage(typeof(FileQueryAvailableFilesRequest), ReceiveQueryAvailableFiles);
            _amqpServiceCommunicator.RegisterWorkCallbackForMessage(typeof(FileDeleteRoutedMessage), ReceiveDeleteFile);
            _amqpServiceCommunicator.RegisterWorkCallbackForMessage(typeof(FileUpdateMetadataPropertiesRequest), ReceiveUpdateMetadataProperties);
            _amqpServiceCommunicator.RegisterWorkCallbackForMessage(typeof(FileGetServerPathRequest), ReceiveGetServerFilePath);

            _amqpServiceCommunicator.RegisterInstanceCallbackForMessage(typeof(FilePacketRoutedMessage), ReceiveFilePacket);
            _amqpServiceCommunicator.RegisterInstanceCallbackForMessage(typeof(FileCancelRoutedMessage), ReceiveCancelFile);
            _amqpServiceCommunicator.RegisterInstanceCallbackForMessage(typeof(FileReceivePacketAcknowledgmentRoutedMessage), ReceivePacketAcknowledgment);
        }

        #region File Transfer
        /// <summary>
        ///  Add the packet to the partial file corrisponsing to the id the packet has.
        ///  If this packet is the last packet for the file then remove it from _partialFiles and add it too _filesReadyToWrite.
        /// </summary>
        /// <param name="message"> Amqp pakcket Message. </param>
        private void ReceiveFilePacket(GenericMessage message)
        {
            _traceLogger.Log(_amqpTracePoint, "File packet received.");
            var packet = message.ToFilePacketRoutedMessage();
            if (!ObjectId.TryParse(packet.Id, out var objectId))
            {
                var err = new Error(ErrorCodes.FileIngestionIdNotFound, packet.Id);
                _amqpServiceCommunicator.PublishGenericResponse(packet, err);
                return;
            }

            var mongoObjectId = new BsonObjectId(objectId);
            PartialFile file;
            lock (_partialFiles)
            {
                if (!_partialFiles.TryGetValue(mongoObjectId, out file))
                {
                    var err = new Error(ErrorCodes.FileIngestionIdNotFound, packet.Id);
                    _traceLogger.Error(err);
                    _amqpServiceCommunicator.PublishGenericResponse(packet, err);
                    return;
                }
            }

            if (AddPacketToPartialFile(file, packet))
            {
                AllPartialFilePacketsReceived(file);
            }

            // If this is a synchronous call, send response now.
            if (file.SendRequester != null)
            {
                // A file with a SendRequester gets a reply for every packet, including the last.
                // Completion is reported separately by ProcessPartial through
                // FileCompleteRoutedMessage.
                _amqpServiceCommunicator.PublishGenericResponse(packet);
            }
            // Send acknowledgment for every packet except the last one.
            else if (!packet.IsLastPacket)
            {
                // Without a SendRequester the last packet gets no reply here. ProcessPartial
                // answers it only after the file has been stored, so that reply also confirms
                // completion.
                _amqpServiceCommunicator.PublishGenericResponse(packet);
            }
        }

        /// <summary>
        /// All packets exists for the partial file, create the file and notify requester.
        /// </summary>
        /// <param name="file"></param>
        private void AllPartialFilePacketsReceived(PartialFile file)
        {
            _traceLogger.Log(_amqpTracePoint, "All partial file packets received.");
            // Remove the file from partial file now that it has all the file content. Do not dispose of it
            // since it will be disposed of later once it has been written to disk.
            lock (_partialFiles)
            {
                // The file is taken out of _partialFiles before it is queued for writing, so a
                // cancel or expiry cannot delete it while a writer stores it.
                _partialFiles.Remove(file.Id);
            }

            lock (_filesReadyToWrite)
            {
                _filesReadyToWrite.Enqueue(file);
                // The release happens under the queue lock, so the semaphore count never exceeds
                // the number of queued files. A woken writer can therefore always dequeue.
                _fileWriteSem.Release(1);
            }
        }

        /// <summary>
        /// Adds a packet message to a file.
        /// </summary>
        /// <param name="file">The file.</param>
        /// <param name="packet">File packet.</param>
        /// <returns>True if all packets for the file have been received.</returns>
        [SuppressMessage("Globalization", "CA1305:Specify IFormatProvider", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        private bool AddPacketToPartialFile(PartialFile file, FilePacketRoutedMessage packet)
        {
            _traceLogger.Log(_amqpTracePoint, "Adding packet to partial file.");

            var dropUpload = false;
            lock (file)
            {
                // Add packet to collection of incoming packets for this file.
                file.LastPacketTime = DateTime.Now;


                // A missing body is treated as empty, so the length arithmetic and the writes
                // below work on zero bytes instead of failing on null.
                if (packet.Body == null)
                {
                    packet.Body = Array.Empty<byte>();
                }

                // Reject packets that would make the file exceed the maximum file size.
                if (packet.Body.Length > FileIngestionService.MaxFileSize - (file.BytesWritten + file.BytesAvailable))
                {
                    _amqpServiceCommunicator.PublishErrorResponse(file.SendRequester, packet, new Error(
                        ErrorCodes.FileIngestionMaxSizeExceeded, packet.PacketNumber.ToString(), FileIngestionService.MaxFileSize.ToString()));
                    return false;
                }

                file.BytesAvailable += packet.Body.Length;

                try
                {
                    lock (file.Packets)
                    {
                        // Dictionary.Add throws ArgumentException on a repeated packet number, and
                        // the catch below treats that as a duplicate.
                        file.Packets.Add(packet.PacketNumber, packet);
                    }
                    _traceLogger.Log(_amqpTracePoint, $"Id={file.Id.ToString().GetLast(8)} Pkt={packet.PacketNumber} Len={packet.Body.Length}");
                    // Mark last packet once it is received
                    if (packet.IsLastPacket)
                    {
                        if (!file.ReceivedLastPacket)
                        {
                            file.LastPacket = packet.PacketNumber;
                        }
                        else
                        {
                            // A second last packet means the packet numbering cannot be trusted,
                            // so the upload is dropped as with a duplicate.
                            dropUpload = true;
                            _traceLogger.Error($"Received two Last Packets ({file.LastPacket}, {packet.PacketNumber}) for {file.Id}");
                        }
                    }
                }
                catch (ArgumentException)
                {
                    // Packet has the same key so ignore the packet (can happen if there is a resend because
                    // the client does not know the server has successfully received the packet).
                    dropUpload = true;
                    var err = new Error(ErrorCodes.FileIngestionDuplicatePacket, packet.PacketNumber.ToString(), file.Id.ToString());
                    _traceLogger.Error(err);
                }

                if (dropUpload)
                {
                    lock (_partialFiles)
                    {
                        _partialFiles.Remove(file.Id);
                    }
                    // Not forced: the file on disk is deleted only if a flush has already written
                    // bytes.
                    DeletePartialFile(file);
                    _amqpServiceCommunicator.PublishErrorResponse(file.SendRequester, packet,
                        new Error(ErrorCodes.FileIngestionDuplicatePacket, packet.PacketNumber.ToString(), packet.Id));
                    return false;
                }

                // Packet numbers start at 0 and duplicates are rejected, so the file is complete
                // only when Count exceeds LastPacket. Flushed packets stay in the dictionary with
                // their body cleared, so they still count. Example: LastPacket = 4 and packets 0
                // to 4 present gives Count 5 > 4, so the file is complete.
                if (file.ReceivedLastPacket && file.Packets.Count > file.LastPacket)
                {
                    return true;
                }

                // After processing this message, check if enough data has accumulated. If
                // yes, we will write it to disk. If that fails we send a failure response.
                var errorResponse = FlushAvailablePacketsIfNeeded(file);
                if (errorResponse != null)
                {
                    _amqpServiceCommunicator.PublishErrorResponse(file.SendRequester, packet,
                                errorResponse);
                }
            }

            return false;
        }

        /// <summary>
        /// Notifies the sender that the file has been completely received and stored.
        /// </summary>
        /// <param name="file">The completed file.</param>
        private void ProcessPartial(PartialFile file)
        {
            _traceLogger.Log(_amqpTracePoint, "Processing partial file.");
            if (_amqpTracePoint.IsEnabled)
            {
                file.Metadata.Properties.TryGetValue(FileIngestionService.FileNameProperty, out var name);
                _traceLogger.Log(_amqpTracePoint, $"File '{name}' {file.BytesWritten} {file.LastPacketTime - file.StartTime} {DateTime.Now - file.StartTime}");
            }

            if (file.SendRequester != null)
            {
                _amqpServiceCommunicator.PublishRouted(new FileCompleteRoutedMessage(file.SendRequester, file.Id.ToString(), file.Metadata, file.LastPacket));
                return;
            }

            // The reply goes to the last packet message, which stays in Packets after writing.
            // This relies on the last packet's entry not being removed before this point.
            _amqpServiceCommunicator.PublishGenericResponse(file.Packets[file.LastPacket]);
        }
        
        /// <summary>
        /// Thread that waits for file write semaphore to indicate a file is ready.
        /// Deques from _filesReadyTowrite to begin the write process.
        /// </summary>
        private void FileWriteThread()
        {
            while (!_cancellation.IsCancellationRequested)
            {
                try
                {
                    // Each release matches exactly one enqueued file, so every successful wait has
                    // a file to dequeue.
                    _fileWriteSem.Wait(_cancellation.Token);
                }
                catch (OperationCanceledException)
                {
                    // Handle the cancellation while blocking.
                    break;
                }

                _traceLogger.Log(_amqpTracePoint, "Thread {0} dequeueing a file.", Thread.CurrentThread.ManagedThreadId);
                PartialFile file;
                lock (_filesReadyToWrite)
                {
                    file = _filesReadyToWrite.Dequeue();
                    _traceLogger.Log(_amqpTracePoint, "Dequeued file to write to path: " + file.FilePath);
                }

                try
                {
                    var writeError = WriteCompletedFile(file);
                    if (writeError != null)
                    {
                        lock (_partialFiles)
                        {
                            _partialFiles.Remove(file.Id);
                        }
                        // Error replies use the last packet message as the reply target. That
                        // entry is present because the file was queued only after its last packet
                        // arrived.
                        _amqpServiceCommunicator.PublishErrorResponse(file.SendRequester, file.Packets[file.LastPacket], writeError);
                        continue;
                    }

                    ProcessPartial(file);
                }
                finally
                {
                    // The file is disposed on every path, including the error path, once it has
                    // left both _partialFiles and the write queue.
                    file.Dispose();
                }

                // We want to GC occasionally to prevent memory usage from remaining high long after the operation.
                // We don't want to GC all the time since it can negatively impact performance.
                if (!_cancellation.IsCancellationRequested)
                {
                    // A full collection runs after each finished file so that large packet buffers
                    // are released soon after an upload ends. It is skipped during shutdown so
                    // that Dispose's Join is not delayed.
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                }
            }
        }

        /// <summary>
        /// Handle writing the given PartialFile file to disk.
        /// </summary>
        /// <param name="file">PartialFile to write to disk.</param>
        /// <returns>Error code for failed write, null if successful.</returns>
        [SuppressMessage("Globalization", "CA1305:Specify IFormatProvider", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        private Error WriteCompletedFile(PartialFile file)
        {
            Error err = null;

            _traceLogger.Log(_amqpTracePoint, "Thread {0} beginning file write.", Thread.CurrentThread.ManagedThreadId);
            lock (file)
            {
                try
                {
                    // A file with earlier flushes (FirstPacket > 0) must be appended to; otherwise
                    // the store would overwrite the data written by FlushAvailablePacketsIfNeeded.
                    FileMode mode = file.FirstPacket == 0 ? FileMode.Create : FileMode.Append;

                    if (mode == FileMode.Create)
                    {
                        _traceLogger.Log(_amqpTracePoint, "Creating file at path: " + file.FilePath);
                    }
                    else
                    {
                        _traceLogger.Log(_amqpTracePoint, "Appending to file at path: " + file.FilePath);
                    }

                    // A temporary memory stream is used since the contents we are transfering could be larger than
                    // would be feasible to temporarily store on some storage backends e.g. in an S3 bucket to hold a
                    // temporary file would cost more money and time.
                    using (Stream stream = new MemoryStream())
                    {
                        // Write packet content to file.
                        for (int i = file.FirstPacket; i < file.Packets.Count; i++)
                        {
                            _traceLogger.Log(_amqpTracePoint, $"Writing packet {i} to disk.");
                            if (file.Packets.TryGetValue(i, out var packet))
                            {
                                stream.Write(packet.Body, 0, packet.Body.Length);
                                file.BytesWritten += packet.Body.Length;

                                // Discard packet content as soon as possible for better memory performance (avoids GC pauses).
                                packet.Body = null;
                            }
                            else // Should never happen (means packets are corrupt somehow).
                            {
                                err = new Error(ErrorCodes.FileIngestionMissingPacket, i.ToString());
                                _traceLogger.Error(err);
                                break;
                            }
                        }

                        stream.Flush();
                        // Rewinds to the start so that UploadFile reads the whole buffered content
                        // rather than nothing from the end of the stream.
                        stream.Position = 0;

                        var uploadResult = _fileIngestionStore.UploadFile(file.FilePath, _serviceGroupName, stream, mode, file.Metadata, FileIngestionService.EmptyEntity, file.AuthResult);
                        if (uploadResult.Error != null)
                        {
                            _traceLogger.Error("Error while storing file.", uploadResult.Error);
                            err = uploadResult.Error;
                        }
                    }

                    _traceLogger.Log(_amqpTracePoint, "Thread {0} finished file write.", Thread.CurrentThread.ManagedThreadId);
                }
                catch (Exception e) // If we couldn't create the file (because it was this service didn't
                {                   // have permissions, etc., propagate an error back to the caller
                    _traceLogger.Error("Error opening file {0}: {1}", file.FilePath, e);
                    err = new Error(ErrorCodes.FileIngestionErrorOpeningFile, file.FilePath);
                }

                // We didn't receive all the packets that we were supposed to, we didn't
                // get a timely response (which means that possibly the client is dead) or
                // something bad happened trying to open the file. In every case, we don't
                // want to keep the file we had partially created.
                if (err != null)
                {
                    // Forced, because data may already be stored even when BytesWritten is still 0
                    // for this attempt.
                    DeletePartialFile(file, force: true);
                    return err;
                }
            }
            return err;
        }

        /// <summary>
        /// Thread that loops through all the files in FilesReadyYoRead and sends at most 1 packet to them.
        /// If a requester ends up sending the last packet then it gets removed from the list since transfer is complete.
        /// It also may wait for a few nano or milliseconds based on if any packet in the batch requested an acknowledgement.
        /// </summary>
        private void FileReadThread()
        {
            while (!_cancellation.IsCancellationRequested)
            {
                try
                {
                    _fileReadSem.Wait(_cancellation.Token);
                }
                catch (OperationCanceledException)
                {
                    // Handle the cancellation while blocking.
                    break;
                }

                // Keep looping if there are still requesters to send messages for,
                // sleeping once each time through the loop. When all files have
                // been sent exit the loop and go back to waiting on the semaphore.
                while (true)
                {
                    // Create thread-local list to avoid lock.
                    List<ReceiveRequester> localFilesReadyToRead;
                    lock (_filesReadyToRead)
                    {
                        // Body buffers from the pool are shared by size. They are dropped only
                        // when no requester is left, so no active download loses its buffer. Later
                        // requests create new ones.
                        if (_filesReadyToRead.Count == 0)
                        {
                            // There aren't any more readers so free all the in memory bodies that the files might have. 
                            _fileReadBodyPool.Clear();
                            break;
                        }
                        // A snapshot lets the packets be sent without holding the lock, so
                        // acknowledgments and new requests are not blocked during network sends.
                        localFilesReadyToRead = _filesReadyToRead.ToList();
                    }

                    // Indicates that at least one reader needed to wait due to sync on packet interval condition.
                    bool needToWait = false;

                    // Read out the requesters from the back first to marginally improve performance.
                    for (int i = localFilesReadyToRead.Count - 1; i >= 0; i--)
                    {
                        var requester = localFilesReadyToRead[i];
                        if (_cancellation.IsCancellationRequested) // Exit early rather than blocking to finish iteration and eventually block on wait.
                        {
                            return;
                        }

                        // Send the next packet if one exists. If one doesn't exist, or some error happened,
                        // remove it from the list altogether.
                        if (SendNextPacket(requester, ref needToWait))
                        {
                            requester.Stream?.Dispose();

                            // We're done with this one.
                            lock (_filesReadyToRead)
                            {
                                _filesReadyToRead.RemoveAt(i);
                            }
                        }
                    }

                    // If at least one reader needed to wait, yield.
                    if (needToWait)
                    {
                        // Waiting only matters while every pending requester is blocked on an
                        // acknowledgment. Yielding first avoids a full sleep, and the 1 ms sleep
                        // keeps the loop from spinning when nothing else is runnable.
                        if (!Thread.Yield())
                        {
                            // If nothing else is scheduled to run, wait for 1 ms.
                            Thread.Sleep(1);
                        }
                    }
                }
            }
        }
        #endregion

        #region FileCleanupThread
        /// <summary>
        /// Periodically inspects partial files for expiration (inactivity) and disposes of them.
        /// </summary>
        [SuppressMessage("Globalization", "CA1305:Specify IFormatProvider", Justification = "Suppressed to enable code analysis ruleset.  Evaluate and potentially fix.")]
        private void FileCleanupThread()
        {
            // WaitOne returns true once cancellation is signalled, which ends the loop. Files are
            // checked only every 60 minutes, so an abandoned upload can remain for up to about 120
            // minutes after its last packet.
            while (!_cancellation.Token.WaitHandle.WaitOne(TimeSpan.FromMinutes(PacketExpirationIntervalMinutes)))
            {
                List<KeyValuePair<BsonObjectId, PartialFile>> expiredFiles;
                lock (_partialFiles)
                {
                    var now = DateTime.Now;
                    // Expired entries are collected and removed under the lock, but deletion and
                    // error replies happen outside it, so incoming packets are not held up.
                    expiredFiles = _partialFiles
                                .Where(file => now.Subtract(file.Value.LastPacketTime) > TimeSpan.FromMinutes(PacketExpirationIntervalMinutes))
                                .ToList();

                    // Remove the expired files from the partial files.
                    foreach (var expiredFile in expiredFiles)
                    {
                        _partialFiles.Remove(expiredFile.Key);
                    }
                }
                // Check each expired file to see if it has any packets and delete it and error out if so,
                // otherwise log it as an error (should never occur but we don't want to miss it).
                foreach (var file in expiredFiles.Select(f => f.Value))
                {
                    // With no packets there is no message to reply to, so the abandoned file can
                    // only be logged.
                    if (!file.Packets.Any())
                    {
                        _traceLogger.Error("Removing partial file {0} that hasn't received any packets", file.Id);
                    }
                    else
                    {
                        DeletePartialFile(file);
                        var packet = file.Packets.First();
                        var error = new Error(ErrorCodes.FileIngestionPresumedAbandoned, file.Id.ToString(), PacketExpirationIntervalMinutes.ToString());
                        _traceLogger.Error(error);
                        _amqpServiceCommunicator.PublishErrorResponse(file.SendRequester, packet.Value, error);
                    }
                }
            }
        }
        #endregion

        #region Utilities

        /// <summary>
        /// Flushes currently received packets onto disk if a file has accumulated enough data.
        /// </summary>
        /// <param name="file">The file to flush to.</param>
        /// <returns>An error if one occurred, otherwise null.</returns>
        [SuppressMessage("Globalization", "CA1305:Specify IFormatProvider", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        private Error FlushAvailablePacketsIfNeeded(PartialFile file)
        {
            lock (file)
            {
                // Do nothing if we haven't accumulated enough data.
                if (file.BytesAvailable < MaxAvailableByteThreshold)
                {
                    return null;
                }

                Error err = null;

                try
                {
                    // Create output directory if needed.
                    Directory.CreateDirectory(Path.GetDirectoryName(file.FilePath));

                    FileMode mode = file.FirstPacket == 0 ? FileMode.Create : FileMode.Append;

                    using (var outStream = File.Open(file.FilePath, mode))
                    {
                        // Send currently available packets
                        int firstPacket = file.FirstPacket;
                        for (int i = firstPacket; i < file.Packets.Count; ++i)
                        {
                            if (file.Packets.TryGetValue(i, out var packet))
                            {
                                // Write contents and count bytes written
                                outStream.Write(packet.Body, 0, packet.Body.Length);
                                // FirstPacket marks the next packet not yet on disk.
                                // WriteCompletedFile resumes from it and appends instead of
                                // recreating the file once it is non-zero.
                                file.FirstPacket++;
                                // BytesWritten plus BytesAvailable must keep equalling the bytes
                                // received so far, because the size cap check depends on that sum.
                                file.BytesWritten += packet.Body.Length;
                                file.BytesAvailable -= packet.Body.Length;

                                // Dispose of contents as soon as possible (avoids GC pauses).
                                packet.Body = null;
                                if (file.BytesAvailable < 0)
                                {
                                    return null;
                                }
                            }
                            else if (i == firstPacket)
                            {
                                err = new Error(ErrorCodes.FileIngestionMissingPacket, file.FirstPacket.ToString());
                                break;
                            }
                            else
                            {
                                break;
                            }
                        }
                    }
                }
                catch (Exception exception)
                {
                    _traceLogger.Error("Error opening file " + file.FilePath + ": " + exception.Message);
                    err = new Error(ErrorCodes.FileIngestionErrorOpeningFile, file.FilePath);
                }

                // We didn't receive all the packets that we were supposed to, AC we didn't
                // get a timely response (which means that possibly the client is dead) or
                // something bad happened trying to open the file. In every case, we want to
                // inform the client that requested the file of the failure and then we
                // want to drop the file so that we don't leave trash laying
                // around.
                if (err != null)
                {
                    DeletePartialFile(file, force: true);
                    return err;
                }
            }
            return null;
        }

        /// <summary>
        /// Deletes a partial file from disk.
        /// </summary>
        /// <param name="file">The file to delete.</param>
        /// <param name="force">if set to <c>true</c> force deletion, otherwise only delete it if it has any bytes written.</param>
        private void DeletePartialFile(PartialFile file, bool force = false)
        {
            _traceLogger.Log(_amqpTracePoint, "Deleteing partial file.");
            // Without force, a file with no bytes written is assumed to have nothing on disk and
            // is left alone.
            if (!force && file.BytesWritten == 0)
            {
                return;
            }

            try
            {
                File.Delete(file.FilePath);
            }
            catch (Exception e)
            {
                _traceLogger.Error("Error deleting file {0}: {1}", file.FilePath, e.Message);
            }
        }
        #endregion
        #region File Upload

        /// <summary>
        /// Receives a file send request (upload).
        /// Creates a partial file and sends it as a response.
        /// </summary>
        /// <param name="message">The file send request.</param>
        [SuppressMessage("Globalization", "CA1304:Specify CultureInfo", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        private void ReceiveSendFile(GenericMessage message)
        {
            _traceLogger.Log(_amqpTracePoint, "Receive send file (upload).");
            var request = message.ToFileSendRequest();
            // Use the object id passed in if one is given (an invalid one is an error),
            // otherwise generate a new one.
            BsonObjectId id;
            if (!string.IsNullOrEmpty(request.Id))
            {
                try
                {
                    id = new BsonObjectId(ObjectId.Parse(request.Id));
                }
                catch (FormatException)
                {
                    _amqpServiceCommunicator.PublishResponse(new FileSendResponse(request,
                        new Error(ErrorCodes.FileIngestionInvalidIdFormat, request.Id)));
                    return;
                }
            }
            else
            {
                id = new BsonObjectId(ObjectId.GenerateNewId());
            }

            var workspace = request.Workspace ?? request.AuthResult?.DefaultWorkspace?.Id;
            if (workspace == null)
            {
                // Auth code defaults to true (using false for testing).
                var useAuth = Environment.GetEnvironmentVariable(FileIngestionConstants.UseAuthEnvironmentVariable)?.ToLower();
                // Authorization is required unless FileIngestionUseAuth is explicitly "false"
                // (case-insensitive). An unset variable counts as enabled.
                if (useAuth != "false") // Error if 'FileIngestionUseAuth' is not set to false.
                {
                    _amqpServiceCommunicator.PublishResponse(new FileSendResponse(request, new Error(WebServicesErrorCodes.Unauthorized)));
                    return;
                }

                // Set workspace to Global Default when auth is not set.
                workspace = _userServicesFacade?.GetGlobalDefaultWorkspace(_whitelistedApiKey).Id;
            }

            lock (_partialFiles)
            {
                // Checking and adding happen under one lock, so two send requests with the same id
                // cannot both create a partial file.
                if (_partialFiles.TryGetValue(id, out var existingFile))
                {
                    _traceLogger.Error("Duplicate id in partial files: Id={0} @{1} @{2}", id, existingFile.StartTime, DateTime.Now);
                    _amqpServiceCommunicator.PublishResponse(new FileSendResponse(request,
                        new Error(ErrorCodes.FileIngestionDuplicateId, id.ToString())));
                    return;
                }

                var metadata = new FileIngestionMetadata
                {
                    Id = id.ToString(),
                    Properties = request.Properties,
                    ServiceGroup = _serviceGroupName,
                    Workspace = workspace
                };

                // The request is kept as SendRequester only when NotifyComplete is set. That
                // choice decides the per-packet reply behaviour in ReceiveFilePacket and the
                // completion message in ProcessPartial.
                var file = new PartialFile(id, metadata, request.NotifyComplete ? request : null);

                var filePathResult = _fileIngestionStore.CreateFilePath(metadata, message.AuthResult);
                if (filePathResult.Error != null)
                {
                    _amqpServiceCommunicator.PublishResponse(new FileSendResponse(request, filePathResult.Error));
                    return;
                }

                file.FilePath = filePathResult.Result;
                file.AuthResult = message.AuthResult;
                // The file is registered before the response carrying its id is sent, so packets
                // that arrive right after the response can find it.
                _partialFiles.Add(id, file);
            }

            // Send response with the id the packets are to be sent with.
            _amqpServiceCommunicator.PublishResponse(new FileSendResponse(request, id.ToString()));
        }

        #endregion

        /// <summary>
        /// Handles a routed file receive (download) by sending the whole file as packets.
        /// </summary>
        /// <param name="message">The file receive request.</param>
        private void ReceiveReceiveFile(GenericMessage message)
        {
            _traceLogger.Log(_amqpTracePoint, "Receive file (download).");
            var request = message.ToFileReceiveRoutedMessage();

            var metadataResult = _fileIngestionStore.QueryFiles(_serviceGroupName, 0, 1, null, new IdsQuery { Ids = new List<string> { request.Id } }, null, null, null,
                                                                    null, null, null, null, request.AuthResult, out _);
            if (metadataResult.Error != null)
            {
                _amqpServiceCommunicator.PublishGenericResponse(request, metadataResult.Error);
                return;
            }

            var metadataModel = metadataResult.Result.FirstOrDefault();

            if (metadataModel == null)
            {
                var err = new Error(ErrorCodes.FileIngestionIdNotFound, request.Id);
                _amqpServiceCommunicator.PublishGenericResponse(request, err);
                return;
            }

            // Verify path exists
            var path = metadataModel.Path;
            if (string.IsNullOrEmpty(path))
            {
                var err = new Error(ErrorCodes.FileIngestionCouldNotLocateFile, path);
                _amqpServiceCommunicator.PublishGenericResponse(request, err);
                return;
            }

            _traceLogger.Log(_amqpTracePoint, "Receive file request accessing file at path: " + path);
            var error = _fileIngestionStore.DownloadFile(metadataModel.Id, _serviceGroupName, message.AuthResult, out _, out _, out var stream);
            if (error != null)
            {
                _amqpServiceCommunicator.PublishGenericResponse(request, error);
                return;
            }

            using (stream)
            {
                var sendAsPacketsError = SendAsPackets(request, stream);
                _amqpServiceCommunicator.PublishGenericResponse(request, sendAsPacketsError);
            }
        }

        /// <summary>
        /// Returns the file at the  path supplied to the given stream.
        /// </summary>
        /// <param name="request">The client request.</param>
        /// <param name="stream">Stream that was being written to.</param>
        [SuppressMessage("Globalization", "CA1305:Specify IFormatProvider", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        public Error SendAsPackets(FileReceiveRoutedMessage request, Stream stream)
        {
            _traceLogger.Log(_amqpTracePoint, "Sending stream as packets.");

            // Verify that the packet size is within acceptable bounds
            if (request.MaxPacketSize < MinPacketSize || request.MaxPacketSize > MaxPacketSize)
            {
                return new Error(ErrorCodes.FileIngestionInvalidPacketSize, request.MaxPacketSize.ToString());
            }

            try
            {
                int packetIndex = 0;

                long streamSize = stream.Length;
                _traceLogger.Log(_amqpTracePoint, $"File size on disk: {streamSize}");

                var buffer = new byte[request.MaxPacketSize];
                // Let's start sending file packets to this client
                for (long i = 0; i <= streamSize; i += request.MaxPacketSize)
                {
                    // The comparison is strict, so a chunk ending exactly at the stream's end is
                    // sent as the last packet rather than as a full packet followed by an empty
                    // one.
                    if (i + request.MaxPacketSize < streamSize)
                    {
                        _traceLogger.Log(_amqpTracePoint, $"Transferring packet {packetIndex}.");
                        stream.ReadExactly(buffer, 0, request.MaxPacketSize);
                        _amqpServiceCommunicator.PublishRouted(new FilePacketRoutedMessage(request, request.Id,
                                packetIndex, false, buffer));
                    }
                    else
                    {
                        _traceLogger.Log(_amqpTracePoint, "Sending last packet.");
                        long bytesToRead = streamSize - i;
                        buffer = new byte[bytesToRead];
                        stream.ReadExactly(buffer, 0, (int)bytesToRead);
                        _amqpServiceCommunicator.PublishRouted(new FilePacketRoutedMessage(request,
                                request.Id, packetIndex, true, buffer));
                        break;
                    }
                    packetIndex++;
                }
            }
            catch (IOException)
            {
                return new Error(ErrorCodes.FileIngestionErrorTransmittingFile);
            }

            return null;
        }

        /// <summary>
        /// Prepares data for a request for a response as packets (download).
        /// Creates a <see cref="ReceiveRequester"/> and sends the response.
        /// </summary>
        /// <param name="message">The file receive request.</param>
        [SuppressMessage("Globalization", "CA1305:Specify IFormatProvider", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        private void ReceiveReceiveFileRequest(GenericMessage message)
        {
            _traceLogger.Log(_amqpTracePoint, "Receive file request (download).");
            var request = message.ToFileReceiveRequest();

            var metadataResult = _fileIngestionStore.QueryFiles(_serviceGroupName, 0, 1, null, new IdsQuery { Ids = new List<string> { request.Id } }, null, null, null,
                                                                    null, null, null, null, request.AuthResult, out _);
            // Call failed/error.
            if (metadataResult.Error != null)
            {
                var response = new FileReceiveResponse(request, metadataResult.Error);
                _amqpServiceCommunicator.PublishResponse(response);
                return;
            }

            var metadataModel = metadataResult.Result.FirstOrDefault();

            // Call succeeded, but file id not found.
            if (metadataModel == null)
            {
                _amqpServiceCommunicator.PublishResponse(new FileReceiveResponse(request,
                    new Error(ErrorCodes.FileIngestionIdNotFound, request.Id)));
                return;
            }

            var path = metadataModel.Path;

            // Call succeeded and file id found.
            _traceLogger.Log(_amqpTracePoint, "Receive file request accessing file at path: " + path);
            var receiveHandler = new ReceiveRequester(request, path, metadataModel.ToFileIngestionMetadata());
            var fileExists = _fileIngestionStore.IsFilePresent(path);

            if (fileExists.Error != null)
            {
                _traceLogger.Error("File is not present.", fileExists.Error);
                _amqpServiceCommunicator.PublishResponse(new FileReceiveResponse(request,
                    new Error(ErrorCodes.FileIngestionIdNotFound, request.Id)));
                return;
            }

            // Verify file exists.
            if (!fileExists.Result)
            {
                _traceLogger.Log(_amqpTracePoint, "File is not present at path: " + path);
                _amqpServiceCommunicator.PublishResponse(new FileReceiveResponse(request,
                    new Error(ErrorCodes.FileIngestionCouldNotLocateFile, path)));
                return;
            }

            // Verify that the packet size is within acceptable bounds
            if (request.MaxPacketSize < MinPacketSize || request.MaxPacketSize > MaxPacketSize)
            {
                _amqpServiceCommunicator.PublishResponse(new FileReceiveResponse(request,
                    new Error(ErrorCodes.FileIngestionInvalidPacketSize, request.MaxPacketSize.ToString())));
                return;
            }

            // The response carrying ReceiveId is published before the requester is queued, so the
            // client knows the id before packets for it can arrive.
            _amqpServiceCommunicator.PublishResponse(new FileReceiveResponse(receiveHandler, receiveHandler.ReceiveId, receiveHandler.Metadata));
            lock (_filesReadyToRead)
            {
                // All requesters with the same MaxPacketSize share one buffer. This is possible
                // because only the single read thread fills it, and each packet's bytes are copied
                // out before the next read.
                if (!_fileReadBodyPool.TryGetValue(receiveHandler.MaxPacketSize, out byte[] buffer))
                {
                    buffer = new byte[receiveHandler.MaxPacketSize];
                    _fileReadBodyPool.Add(receiveHandler.MaxPacketSize, buffer);
                }
                receiveHandler.Body = buffer;
                _filesReadyToRead.Add(receiveHandler);
                // Releasing under the lock keeps the semaphore in step with requesters being
                // added.
                _fileReadSem.Release(1);
            }
        }
        
        /// <summary>
        /// Sends next packet for the given <see cref="ReceiveRequester"/> and indicates whether the requester is done with transmission.
        /// </summary>
        /// <param name="requester">Receive requester.</param>
        /// <param name="needToWait">Out variable that when true indicates waiting is required for the current iteration.</param>
        /// <returns>True if requester is complete, including if an error occurred.</returns>
        private bool SendNextPacket(ReceiveRequester requester, ref bool needToWait)
        {
            // Check for a timeout on responses - if passed, dispose of the reader object (which
            // also closes the file) and return to the available pool.
            var timedOut = false;
            lock (requester)
            {
                // A set time means an acknowledgment is outstanding. The requester sends nothing
                // until the client acknowledges or SyncPacketTimeout (120000 ms) passes, and a
                // timeout ends the transfer.
                if (requester.AcknowledgmentRequested != null) // Note that this implicitly checks that StopSendingPackets is false.
                {
                    var now = DateTime.Now;
                    if (now.Subtract(requester.AcknowledgmentRequested.Value).TotalMilliseconds < SyncPacketTimeout)
                    {
                        needToWait = true;
                        return false;
                    }

                    timedOut = true;
                }
            }

            if (timedOut)
            {
                var timeoutError = new Error(ErrorCodes.FileIngestionAbortingTransmissionNoResponse);
                _amqpServiceCommunicator.PublishRouted(new FileReceiveCompleteError(requester, requester.ReceiveId, timeoutError, requester.CurrentPacket));
                _traceLogger.Error(timeoutError);
                return true;
            }

            // If the client is not timing out, send the next packet in the file along with
            // an acknowledgment request if the server has sent 10 packets without acknowledgement.
            try
            {
                var error = GetNextPacketData(requester, out var done, out var requestAcknowledgment, out var buffer);
                if (error != null)
                {
                    _traceLogger.Error("Error getting next packet data.", error);
                    var fileIngestionError = new Error(ErrorCodes.FileIngestionAbortingTransmissionError);
                    _amqpServiceCommunicator.PublishRouted(new FileReceiveCompleteError(requester, requester.ReceiveId, fileIngestionError, requester.CurrentPacket));
                    return true;
                }

                // ToArray copies the bytes, so the shared pool buffer can be refilled for the next
                // requester without corrupting this message.
                _amqpServiceCommunicator.PublishRouted(new FileReceivePacketRoutedMessage(requester, requester.ReceiveId, requester.Id,
                                            requester.CurrentPacket, done, requestAcknowledgment, buffer.ToArray()));

                // The stop is checked after sending, so the packet already read is still delivered
                // before the abort error.
                if (requester.StopSendingPackets)
                {
                    var clientErrorToSend = new Error(ErrorCodes.FileIngestionAbortingTransmissionError);
                    _amqpServiceCommunicator.PublishRouted(new FileReceiveCompleteError(requester, requester.ReceiveId, clientErrorToSend, requester.CurrentPacket));
                    return true;
                }

                if (done)
                {
                    _amqpServiceCommunicator.PublishRouted(new FileReceiveCompleteRoutedMessage(requester, requester.ReceiveId, requester.Id, requester.CurrentPacket));
                }
                else // Increment the packet counter for the next iteration only when the file is not done.
                {
                    // CurrentPacket is not advanced on the last packet, so the completion message
                    // carries the last packet's index.
                    requester.CurrentPacket++;
                }

                // Indicate the requester is done (returning null error), or that there is an error so the error response should be returned.
                return done;
            }
            catch (Exception e)
                when (e is IOException || e is AmazonS3Exception)
            {
                var error = new Error(ErrorCodes.FileIngestionErrorTransmittingFile);
                _amqpServiceCommunicator.PublishRouted(new FileReceiveCompleteError(requester, requester.ReceiveId, error, requester.CurrentPacket));
                _traceLogger.Error("Error transmitting file: ", e.Message);
                return true;
            }
            catch (UnauthorizedAccessException e)
            {
                var unauthorizedError = new Error(WebServicesErrorCodes.Unauthorized);
                _amqpServiceCommunicator.PublishRouted(new FileReceiveCompleteError(requester, requester.ReceiveId, unauthorizedError, requester.CurrentPacket));
                _traceLogger.Error("Error accessing file: ", e.Message);
                return true;
            }
        }

        /// <summary>
        /// Gets next packet of data to be sent to client.
        /// </summary>
        /// <param name="requester"> The state of the requester to read the packet from. </param>
        /// <param name="isLastPacket">The isLastPacket.</param>
        /// <param name="requestAcknowledgment"> True if we need server to acknowledge the packet has been sent. </param>
        /// <param name="buffer"> Buffer that contains the packet content. </param>
        /// <returns> Error returned if there is an error before then buffer and bytes are null. </returns>
        private Error GetNextPacketData(ReceiveRequester requester, out bool isLastPacket, out bool requestAcknowledgment, out List<byte> buffer)
        {
            isLastPacket = false;
            requestAcknowledgment = false; 
            buffer = new List<byte>();   

            try
            {
                // Some files accidentally have zero for Size, but still have a Size64 body.
                long fileSize = requester.Metadata.Size64 > 0 ? requester.Metadata.Size64 : requester.Metadata.Size;

                // Download the file from the active storage.
                if (requester.CurrentPacket == 0)
                {
                    // The stream is opened only on the first packet and then read sequentially for
                    // the rest of the transfer. Later packets depend on Stream having been set
                    // here.
                    var error = _fileIngestionStore.DownloadFile(requester.Metadata.Id, _serviceGroupName, requester.AuthResult, out _, out _, out var stream);
                    if (error != null)
                    {
                        return error;
                    }

                    requester.Stream = stream;
                }

                // Last packet is just whatever is left of the file
                isLastPacket = requester.Offset + requester.MaxPacketSize >= fileSize;
                if (isLastPacket)
                {
                    long lastPacketLength = fileSize - requester.Offset;
                    var body = new byte[lastPacketLength];
                    int totalBytesRead = 0;
                    while (totalBytesRead < lastPacketLength)
                    {
                        int localBytesRead = requester.Stream.Read(body, 0, body.Length);
                        totalBytesRead += localBytesRead;

                        buffer.AddRange(body.Take(localBytesRead));
                    }

                    return null;
                }

                // Otherwise, just fill the whole packet.
                var packetBody = requester.Body;
                int localTotalBytesRead = 0;
                while (localTotalBytesRead < packetBody.Length)
                {
                    int localBytesRead = requester.Stream.Read(packetBody, 0, packetBody.Length);
                    localTotalBytesRead += localBytesRead;

                    buffer.AddRange(packetBody.Take(localBytesRead));
                }

                requester.Offset += localTotalBytesRead;

                // Transmit Acknowledgement Request every once in a while.
                requestAcknowledgment = (requester.CurrentPacket + 1) % SyncOnPacketInterval == 0;
                if (requestAcknowledgment)
                {
                    lock (requester)
                    {
                        requester.AcknowledgmentRequested = DateTime.Now;
                    }
                }
            }
            catch (Exception e)
            {
                if (e is IOException)
                {
                    _traceLogger.Error("Error transmitting file: ", e.Message);
                    return new Error(ErrorCodes.FileIngestionErrorTransmittingFile);
                }

                if (e is UnauthorizedAccessException)
                {
                    _traceLogger.Error("Error accessing file: ", e.Message);
                    return new Error(WebServicesErrorCodes.Unauthorized);
                }

                // Other exception types propagate. SendNextPacket handles AmazonS3Exception, and
                // anything else escapes to the read thread.
                throw;
            }

            return null;
        }

        /// <summary>
        /// Processes packet acknowledgment for specified receiving packet if still in flight.
        /// </summary>
        /// <param name="message">The receive packet acknowledgment.</param>
        private void ReceivePacketAcknowledgment(GenericMessage message)
        {
            _traceLogger.Log(_amqpTracePoint, "Receive packet acknowledgment.");
            var request = message.ToFileReceivePacketAcknowledgmentRoutedMessage();
            lock (_filesReadyToRead)
            {
                foreach (var requester in _filesReadyToRead)
                {
                    if (requester.ReceiveId == request.ReceiveId)
                    {
                        if (request.StopSendingPackets)
                        {
                            // The stop flag is acted on after the next packet send in
                            // SendNextPacket, which then ends the transfer with an error.
                            requester.StopSendingPackets = true;
                        }

                        lock (requester)
                        {
                            // Clearing the time under the requester's lock pairs with the check in
                            // SendNextPacket, so the read thread resumes sending on its next pass.
                            requester.AcknowledgmentRequested = null;
                        }
                    }
                }
            }
        }
        #endregion

        #region Metadata

        /// <summary>
        /// Performs a list query operation on the underlying system of record. 
        /// List queries can return multiple objects and be filtered or sorted through OData statements.
        /// </summary>
        /// <param name="message">The file list available files request message.</param>
        private void ReceiveListAvailableFiles(GenericMessage message)
        {
            _traceLogger.Log(_amqpTracePoint, "Receive list available files.");
            var request = message.ToFileListAvailableFilesRequest();
            var result = _fileIngestionStore.ListFiles(request.Ids, _serviceGroupName, request.Skip, request.Take, request.OrderBy,
                                                          request.OrderByDescending, message.AuthResult, out var totalCount);
            // Totals beyond int.MaxValue are reported as -1, because the response carries an int
            // count.
            var count = totalCount > int.MaxValue ? -1 : (int)totalCount;
            _amqpServiceCommunicator.PublishResponse(
                result.HasError ? new FileListAvailableFilesResponse(request, result.Error)
                            : new FileListAvailableFilesResponse(request,
                                                                 result.Result.Select(m => m.ToFileIngestionMetadata()).ToList(), count));
        }

        /// <summary>
        /// Performs a list query operation on the underlying system of record. 
        /// List queries can return multiple objects and be filtered or sorted through OData statements.
        /// </summary>
        /// <param name="message">The file list available files request message.</param>
        private void ReceiveQueryAvailableFiles(GenericMessage message)
        {
            _traceLogger.Log(_amqpTracePoint, "Receive query available files.");
            var request = message.ToFileQueryAvailableFilesRequest();
            var result = _fileIngestionStore.QueryFiles(_serviceGroupName, request.Skip, request.Take, null, null, request.CreatedQuery, request.SizeMinQuery,
                                                          request.SizeMaxQuery, request.PathQuery, request.ExtensionQuery,
                                                          request.IdQuery, request.PropertiesQuery, message.AuthResult, out var totalCount);

            // Same rule as the list query: a total that cannot fit in an int is sent as -1.
            var count = totalCount > int.MaxValue ? -1 : (int)totalCount;
            _amqpServiceCommunicator.PublishResponse(
                result.HasError ? new FileQueryAvailableFilesResponse(request, result.Error)
                            : new FileQueryAvailableFilesResponse(request,
                                                                result.Result.Select(m => m.ToFileIngestionMetadata()).ToList(), count));
        }

        /// <summary>
        ///  Performs a delete operation on the underlying system of record. 
        /// </summary>
        /// <param name="message">The interprocess delete file request.</param>
        private void ReceiveDeleteFile(GenericMessage message)
        {
            _traceLogger.Log(_amqpTracePoint, "Receive delete file.");
            var request = message.ToFileDeleteRoutedMessage();
            var result = _fileIngestionStore.DeleteFiles(request.Ids, false, _serviceGroupName, FileIngestionService.EmptyEntity, message.AuthResult);

            Error error = null;
            if (result != null)
            {
                var errorCode = ErrorCode.Lookup(result.Name);
                // Unknown store error names fall back to an internal service error, so the caller
                // always receives an Error instead of nothing.
                error = errorCode != null ? new Error(errorCode, result.Args.ToArray())
                                     : new Error(SkylineErrorCodes.InternalServiceError);
            }

            _amqpServiceCommunicator.PublishGenericResponse(request, error);
        }

        /// <summary>
        /// Send the cancel error response to the intended receiver.
        /// This assumes the sender is cancelling a sent directed message
        /// from a worker thread to an intstance.
        /// </summary>
        /// <param name="message">The file cancel message.</param>
        private void ReceiveCancelFile(GenericMessage message)
        {
            _traceLogger.Log(_amqpTracePoint, "Receive cancel file.");
            var request = message.ToFileCancelRoutedMessage();
            bool found = false;
            if (ObjectId.TryParse(request.Id, out var objectId))
            {
                var bsonId = new BsonObjectId(objectId);
                PartialFile partialFile;
                lock (_partialFiles)
                {
                    found = _partialFiles.TryGetValue(bsonId, out partialFile);
                    if (found)
                    {
                        // Removing under the same lock as the lookup means a concurrent packet or
                        // expiry sweep cannot also process this file.
                        _partialFiles.Remove(bsonId);
                    }
                }

                if (found)
                {
                    DeletePartialFile(partialFile);
                }
            }

            _traceLogger.Log(_amqpTracePoint, $"Cancel File: Id={request.Id.GetLast(8)}");
            // Cancelling an id that is not an ObjectId, or that is not currently uploading, is
            // reported as not found.
            _amqpServiceCommunicator.PublishGenericResponse(request,
                                    !found ? new Error(ErrorCodes.FileIngestionIdNotFound, request.Id) : null);
        }

        /// <summary>
        /// Performs an update operation on the underlying system of record.
        /// Duplicate keys will overwrite existing values in the system of record.
        /// </summary>
        /// <param name="message">The file ingestion update properties file request message.</param>
        public void ReceiveUpdateMetadataProperties(GenericMessage message)
        {
            _traceLogger.Log(_amqpTracePoint, "Receive update metadata properties.");
            var request = message.ToFileUpdateMetadataPropertiesRequest();
            // The entity was not being used, so we just pass an empty entity for the time being.
            var result = _fileIngestionStore.UpdateMetadataProperties(request.Id, _serviceGroupName, request.ReplaceExisting, request.Properties,
                                                                      request.ExpectedRevision, request.Workspace, FileIngestionService.EmptyEntity, message.AuthResult);
            _amqpServiceCommunicator.PublishResponse(result.HasError ? new FileUpdateMetadataPropertiesResponse(request, result.Error)
                                                                    : new FileUpdateMetadataPropertiesResponse(request, result.Result));
        }

        /// <summary>
        /// File ingestion internal call to get the server file path (location) of the give file id.
        /// Responds with an error if the File Id is not found.
        /// </summary>
        /// <param name="message"> File Id file path request object. </param>
        private void ReceiveGetServerFilePath(GenericMessage message)
        {
            _traceLogger.Log(_amqpTracePoint, "Receive get server file path request.");
            var request = message.ToFileGetServerPathRequest();

            var metadataResult = _fileIngestionStore.QueryFiles(_serviceGroupName, 0, 1, null, new IdsQuery { Ids = new List<string> { request.Id } }, null, null, null,
                                                                    null, null, null, null, request.AuthResult, out _);
            // Call failed/error.
            if (metadataResult.Error != null)
            {
                var response = new FileGetServerPathResponse(request, metadataResult.Error);
                _amqpServiceCommunicator.PublishResponse(response);
                return;
            }

            var metadataModel = metadataResult.Result.FirstOrDefault();

            // Call succeeded, no error but file id not found.
            if (metadataModel == null)
            {
                _amqpServiceCommunicator.PublishResponse(new FileGetServerPathResponse(request,
                                                            new Error(ErrorCodes.FileIngestionIdNotFound, request.Id)));
                return;
            }

            // Call succeeded and file id found.
            _amqpServiceCommunicator.PublishResponse(new FileGetServerPathResponse(request, metadataModel.Path));
        }
        #endregion

        #region Worker Thread Management

        /// <summary>
        /// Initialize the worker threads.
        /// </summary>
        /// <returns> List of threads performing file write. </returns>
        private List<Thread> CreateWorkerThreads()
        {
            _traceLogger.Log(_amqpTracePoint, "Creating worker threads.");
            // The capacity covers the write threads plus the one read thread and the one cleanup
            // thread.
            var threads = new List<Thread>(NumWriteThreads + 2);
            for (int i = 0; i < NumWriteThreads; ++i)
            {
                var thread = new Thread(FileWriteThread)
                {
                    Name = "FileWrite"
                };
                threads.Add(thread);
                thread.Start();
            }
            var readThread = new Thread(FileReadThread)
            {
                Name = "FileRead"
            };
            threads.Add(readThread);
            readThread.Start();

            var cleanupThread = new Thread(FileCleanupThread)
            {
                Name = "FileCleanup"
            };
            threads.Add(cleanupThread);
            cleanupThread.Start();

            return threads;
        }

        /// <summary>
        /// Disposes the instance of the Amqp Handler.
        /// </summary>
        /// <param name="disposing">Are we disposing explcitly or by the garbage collector.</param>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing && !_disposed)
            {
                // Shut down the file read and write thraeds and wait for them to exit.

                _cancellation.Cancel();
                // All threads are joined before the semaphores and token source are disposed, so
                // no thread is left waiting on a disposed object.
                foreach (var thread in _workerThreads)
                {
                    thread.Join();
                }

                _cancellation.Dispose();
                _workerThreads.Clear();

                _fileWriteSem.Dispose();
                _fileReadSem.Dispose();

                _disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
