/*
 * Delivers stage outputs into a BlockingCollection only after the tasks each output depends on
 * have finished. AddContent wraps the content in a Packet, counts it as active and lets the packet
 * raise PacketReady when its tasks finish, either at once or in a task continuation. OnPacketReady
 * then moves content into OutPipe, either in the order packets become ready or by draining a queue
 * in AddContent call order. Wait stops new additions, blocks until the active count returns to
 * zero and then completes OutPipe. activeCount, isAddingCompleted and emptyEvent are shared
 * between these paths under syncObject.
 */
namespace Microsoft.Speech.Tools.AppDev.Pipeline
{
    using System;
    using System.Collections;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Manages the flow of output from a pipeline stage to the next.
    /// Thread-safe.
    /// </summary>
    /// <typeparam name="TOutput">Output type of the pipeline stage.</typeparam>
    public class FlowRegulator<TOutput> : IDisposable
    {
        /// <summary>
        /// Number of added packets whose ready event has not yet been handled.
        /// </summary>
        private int activeCount;
        private bool isAddingCompleted;
        private object syncObject = new object();
        // Manual reset event used to signal when all the active packets have been handled
        private ManualResetEvent emptyEvent = new ManualResetEvent(false);
        // The last failure to deliver content to OutPipe; Wait reports it, also for a delivery
        // that failed inside a task continuation.
        private Exception deliveryError;
        /// <summary>
        /// Holds packets in AddContent order; it is used only when PreserveOrder is true and is
        /// locked through its ICollection.SyncRoot.
        /// </summary>
        Queue<Packet<TOutput>> orderPreservingQueue = new Queue<Packet<TOutput>>();

        /// <summary>
        /// Initializes a new instance of the FlowRegulator class
        /// </summary>
        /// <param name="outPipe">The output pipe to be regulated.</param>
        /// <param name="preserveOrder">If true, outputs will be placed in the output pipe in the order the AddContent method was called. Otherwise they are deliverd in the order they complete processing.</param>
        public FlowRegulator(BlockingCollection<TOutput> outPipe, bool preserveOrder)
        {
            this.OutPipe = outPipe;
            this.PreserveOrder = preserveOrder;
        }

        /// <summary>
        /// Gets the output pipe that the flow is being regulated to.
        /// </summary>
        public BlockingCollection<TOutput> OutPipe { get; private set; }
        /// <summary>
        /// Fixed at construction; selects ready-order or call-order delivery.
        /// </summary>
        public bool PreserveOrder { get; private set; }

        /// <summary>
        /// Gets or sets a cancellation token to use for this flow
        /// </summary>
        public CancellationToken CancellationToken { get; set; }

        /// <summary>
        /// Add only when all the tasks are completed. The order of the delivery of the 
        /// output is the same order for the call to this method .
        /// </summary>
        /// <param name="content">Content to deliver to the output pipe.</param>
        /// <param name="tasks">Tasks to complete before the content is delivered.</param>
        public void AddContent(TOutput content, params Task[] tasks)
        {
            lock (this.syncObject)
            {
                // Checked under the same lock as the count, so Wait cannot complete OutPipe between
                // the check and the count; after Wait has been called, new content is refused with
                // an exception.
                if (this.isAddingCompleted)
                {
                    throw new InvalidOperationException("This instance of the FlowRegulator has been marked as complete with regards to additions.");
                }

                this.activeCount += 1; // populate active count with the first portion
            }

            Packet<TOutput> packet = new Packet<TOutput>(content);
            // Subscribing, queuing and counting all happen before DeliverWhenReady, because with
            // no tasks the packet raises PacketReady synchronously inside that call. Counting
            // afterwards would let activeCount drop below zero for a moment.
            packet.PacketReady += OnPacketReady;

            if (PreserveOrder)
            {
                lock (((ICollection)orderPreservingQueue).SyncRoot)
                {
                    // Keep track of the order that output packets have been enqueued.
                    orderPreservingQueue.Enqueue(packet);
                }
            }

            packet.DeliverWhenReady(tasks);
        }

        /// <summary>
        /// Cease to accept new output and wait until the pending content has been delivered
        /// </summary>
        public void Wait()
        {
            bool waitRequired = false;

            lock (this.syncObject)
            {
                this.isAddingCompleted = true;
                // The flag is set and the count read under the same lock as the decrement in
                // OnPacketReady. So either no wait is needed, or the last decrement sees the flag
                // and sets emptyEvent.
                waitRequired = this.activeCount != 0;
            }

            try
            {
                if (waitRequired)
                {
                    // This call will block until the wait handle has been signalled.
                    this.emptyEvent.WaitOne();
                }

                if (this.deliveryError != null)
                {
                    throw new AggregateException(this.deliveryError);
                }
            }
            finally
            {
                if (this.OutPipe != null)
                {
                    // This runs in a finally so OutPipe is completed even if the wait throws,
                    // letting consumers of the pipe end their enumeration.
                    this.OutPipe.CompleteAdding();
                }
            }
        }

        /// <summary>
        /// Dispose the internal resources.
        /// </summary>
        public void Dispose()
        {
            // Closes the wait handle that Wait blocks on, so Wait belongs before Dispose.
            emptyEvent.Close();
        }

        /// <summary>
        /// Gets a value indicating whether the adding of new content is complete.
        /// </summary>
        public bool IsAddingCompleted
        {
            get
            {
                return this.isAddingCompleted;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the flow is fully complete. For this to be true
        /// the IsAddingCompleted must be true, there must be not content that has been added
        /// to the AddContent method which has not yet been delivered to the output.
        /// </summary>
        public bool IsCompleted
        {
            get
            {
                lock (this.syncObject)
                {
                    // True only after Wait has been called and every added packet has become
                    // ready.
                    return this.isAddingCompleted && this.activeCount == 0;
                }
            }
        }

        private void OnPacketReady(object sender, EventArgs eventArgs)
        {
            Packet<TOutput> packet = sender as Packet<TOutput>;

            try
            {
                if (this.OutPipe != null)
                {
                    // Example with PreserveOrder: A, B and C are added, and B's tasks finish first.
                    // B's event finds A at the head, not ready, and delivers nothing. When A becomes
                    // ready, its event delivers A and then B, and C goes out later on its own event.
                    // Each event still removes one from activeCount for its own packet.
                    if (PreserveOrder)
                    {
                        // Deliver any packets that are ready to be sent, in the order those packets were passed into
                        // the AddContent() method.
                        do
                        {
                            // The queue lock is held across Add so two threads cannot interleave and
                            // reorder deliveries; a blocking Add on a full pipe keeps holding it until
                            // there is room.
                            lock(((ICollection)orderPreservingQueue).SyncRoot)
                            {
                                if (orderPreservingQueue.Count == 0)
                                {
                                    break;
                                }

                                Packet<TOutput> nextPacket = orderPreservingQueue.Peek();
                                if (!nextPacket.IsReady)
                                {
                                    break;
                                }

                                orderPreservingQueue.Dequeue();
                                this.OutPipe.Add(nextPacket.Content, CancellationToken);
                            }
                        } 
                        while (true);
                    }
                    else
                    {
                        // Without ordering, each packet is delivered by its own event, in the order
                        // packets become ready.
                        this.OutPipe.Add(packet.Content, CancellationToken);
                    }   
                }
            }
            catch (Exception error)
            {
                lock (this.syncObject)
                {
                    this.deliveryError = error;
                }

                throw;
            }
            finally
            {
                // The count drops on every path, so a failed delivery cannot leave Wait blocked.
                bool signalEmpty = false;

                lock (this.syncObject)
                {
                    this.activeCount -= 1; // control active count with the second portion

                    if (this.activeCount == 0 && this.isAddingCompleted)
                    {
                        signalEmpty = true;
                    }
                }

                // emptyEvent is set outside the lock; as a manual reset event it stays signalled once
                // set.
                if (signalEmpty)
                {
                    // Signals that all the active packets have been handled
                    this.emptyEvent.Set();
                }
            }
        }

        /// <summary>
        /// A container for content that is scheduled to 
        /// be released to the output pipe of the flow.
        /// </summary>
        /// <typeparam name="TContent">Type of the content.</typeparam>
        internal class Packet<TContent>
        {
            internal Packet(TContent content)
            {
                this.Content = content;
            }

            /// <summary>
            /// The content of the packet
            /// </summary>
            internal TContent Content { get; set; }
            internal bool IsReady { get; private set; }

            /// <summary>
            /// An event that is fired when the content is ready to be delivered.
            /// </summary>
            internal event EventHandler<EventArgs> PacketReady;

            /// <summary>
            /// Marks the packet as ready and raises the ready event
            /// to allow it to be processessed.
            /// </summary>
            internal TContent ReadyToDeliver()
            {
                // IsReady is set before the event is raised, so a thread draining the queue that
                // peeks this packet sees it as deliverable.
                this.IsReady = true;

                if (this.PacketReady != null)
                {
                    this.PacketReady(this, EventArgs.Empty);
                }

                return this.Content;
            }

            /// <summary>
            /// Delivers the packets content when all the tasks are completed.
            /// </summary>
            /// <param name="tasks">Tasks to execute before delivering the packets content.</param>
            /// <returns>The resulting task</returns>
            internal Task<TContent> DeliverWhenReady(params Task[] tasks)
            {
                // The continuation does not inspect the antecedents, so the content is delivered
                // even if a task faulted or was canceled. ExecuteSynchronously asks for it to run
                // inline rather than be queued as separate work.
                if (tasks.Length > 0)
                {
                    Task<TContent> deliveringTask = Task<TContent>.Factory.ContinueWhenAll(
                        tasks,
                        antecedents =>
                        {
                            return this.ReadyToDeliver();
                        },
                        TaskContinuationOptions.ExecuteSynchronously);

                    return deliveringTask;
                }
                else
                {
                    // With no tasks the packet is ready at once, on the caller's thread;
                    // AddContent does not use the null return.
                    this.ReadyToDeliver();
                    return null;
                }
            }
        }
    }
}
