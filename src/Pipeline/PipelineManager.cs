/*
 * Runs registered stage tasks as one pipeline and stops the rest when one fails. Stages are
 * registered as unstarted Task<bool> objects. RunToCompletion attaches a continuation to each
 * task, starts the task unless cancellation was already requested, and waits on the continuations.
 * Each continuation passes its stage's outcome to OnTaskCompleted, which sets HasError, records
 * the exception and cancels the shared token source on the first failure; stages see this through
 * the token copied into their configuration. RunToCompletion holds the task list's lock while it
 * starts and waits, so registrations belong before it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using System.Threading;

namespace Microsoft.Speech.Tools.AppDev.Pipeline
{
    /// <summary>
    /// Manages the tasks of a pipeline execution
    /// </summary>
    public class PipelineManager
    {
        /// <summary>
        /// Unstarted stage tasks, each a Task&lt;bool&gt; even though the element type is Task;
        /// RunToCompletion casts them back. Every access locks the list itself.
        /// </summary>
        private List<Task> stageTasks = new List<Task>();
        /// <summary>
        /// Exceptions from faulted stages, appended from continuation threads, so every access
        /// locks the list.
        /// </summary>
        private List<Exception> stageExceptions = new List<Exception>();
 
        /// <summary>
        /// Makes the not-cancelled check plus Start in RunToCompletion atomic against the check
        /// plus Cancel in OnTaskCompleted, so the token cannot be cancelled between the check and
        /// Start.
        /// </summary>
        private SpinLock cancelLock;
        /// <summary>
        /// One source for the whole run; its token goes to every stage configuration, stage task
        /// and continuation, and once cancelled it stays cancelled.
        /// </summary>
        private CancellationTokenSource tokenSource = new CancellationTokenSource();

        /// <summary>
        /// Creates a pipeline manager with a default output
        /// </summary>
        public PipelineManager() : this(VoidLogger.GetLogger())
        {
        }


        /// <summary>
        /// Creates a pipline manager with a custom logging option
        /// </summary>
        /// <param name="log">Where to log output from the tasks</param>
        public PipelineManager(IAppDevToolsLog log)
        {
            this.DefaultLog = log;
        }

        /// <summary>
        /// Gets the default log sink which may be used by tasks if not otherwise specified
        /// </summary>
        public IAppDevToolsLog DefaultLog { get; private set; }

        /// <summary>
        /// Gets the token which should be checked by tasks to see if a cooperative cancel has been requested
        /// </summary>
        public CancellationToken CancellationToken { get { return this.tokenSource.Token; } }

        /// <summary>
        /// Gets a value indicating whether cancellation has been requested
        /// </summary>
        public bool IsCancellationRequested { get { return this.tokenSource.Token.IsCancellationRequested; } }

        /// <summary>
        /// Gets the composite exception from all exceptions entered into the pipeline
        /// </summary>
        /// <returns>A single exception containing all exceptions which have occurred
        /// during the execution of the pipeline.</returns>
        public AggregateException Exception
        {
            // Builds a new AggregateException from the recorded exceptions, or returns null when
            // none were recorded. Flatten matters because each recorded item is already a task's
            // AggregateException: two failed stages give one flat list of their inner exceptions
            // instead of two nested wrappers.
            get
            {
                AggregateException combinedException = null;
                lock (this.stageExceptions)
                {
                    if (this.stageExceptions.Count > 0)
                    {
                        combinedException = new AggregateException(this.stageExceptions);
                    }
                }

                if (combinedException == null)
                {
                    return null;
                }
                else
                {
                    return combinedException.Flatten();
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether an error occurred in the pipeline execution
        /// </summary>
        public bool HasError { get; private set; }

        /// <summary>
        /// Create a task to manage and add it to the list of stages to be executed as part of the pipeline
        /// </summary>
        /// <typeparam name="ConfigType">The type of the configuration packet to be passed to the task</typeparam>
        /// <param name="stageAction">The stage action which is expected to be executed upon task execution</param>
        /// <param name="config">Configuration packet for this task's action</param>
        /// <param name="log">Where you would like log message to go from this task.</param>
        public void CreateAndRegisterTask<ConfigType>(StageAction<ConfigType> stageAction, ConfigType config, IAppDevToolsLog log) where ConfigType : IStageConfig
        {
            if (stageAction == null)
            {
                throw new ArgumentNullException("stageAction");
            }

            // The token is copied into the configuration so the stage can poll it; the same token
            // passed to the Task constructor makes a task that is still unstarted at cancellation
            // end Canceled instead of running.
            config.CancellationToken = this.CancellationToken;
            this.RegisterTask(
                new Task<bool>(
                    () => { return stageAction.Invoke(config, log); },
                    this.CancellationToken));
        }

        /// <summary>
        /// Create a task to manage and add it to the list of stages to be executed as part of the pipeline
        /// </summary>
        /// <typeparam name="ConfigType">The type of the configuration packet to be passed to the task</typeparam>
        /// <param name="stageAction">The stage action which is expected to be executed upon task execution</param>
        /// <param name="config">Configuration packet for this task's action</param>
        public void CreateAndRegisterTask<ConfigType>(StageAction<ConfigType> stageAction, ConfigType config) where ConfigType : IStageConfig
        {
            this.CreateAndRegisterTask(stageAction, config, this.DefaultLog);
        }

        /// <summary>
        /// Create a task to manage and add it to the list of stages to be executed as part of the pipeline
        /// </summary>
        /// <param name="stageAction">The stage action which is expected to be executed upon task execution</param>
        /// <param name="log">Where you would like log message to go from this task.</param>
        public void CreateAndRegisterTask(StageAction stageAction, IAppDevToolsLog log)
        {
            // Unlike the generic overload, no configuration receives the token here; the task
            // itself is still created with it, so it is skipped if cancellation comes before it
            // starts.
            if (stageAction == null)
            {
                throw new ArgumentNullException("stageAction");
            }
            
            this.RegisterTask(
                new Task<bool>(
                    () => { return stageAction.Invoke(log); },
                    this.CancellationToken));
        }

        /// <summary>
        /// Adds a task directly to the list of stages to be executed as part of the pipeline
        /// </summary>
        /// <param name="task">The task object to be managed by this pipeline</param>
        /// <remarks>
        /// Use this method only to register tasks which you handle creating yourself.
        /// </remarks>
        public void RegisterTask(Task<bool> task)
        {
            if (task == null)
            {
                throw new ArgumentNullException("task");
            }

            // RunToCompletion holds this same lock for its whole run, so a registration made
            // during a run waits until the wait ends, and that task is never started.
            lock (this.stageTasks)
            {
                this.stageTasks.Add(task);
            }
        }

        /// <summary>
        /// Executes all tasks and waits until all have finished, effectively running the 
        /// stages to completion
        /// </summary>
        public void RunToCompletion()
        {
            // Timeout.Infinite (-1) means wait without a timeout in Task.WaitAll.
            RunToCompletion(Timeout.Infinite);
        }

        /// <summary>
        /// Executes all tasks and waits until all have finished, effectively running the 
        /// stages to completion
        /// </summary>
        /// <param name="millisecondsTimeout">The number of milliseconds to wait for the tasks
        /// to finish before timing out. Specify <c>-1</c> to wait until completion.</param>
        public void RunToCompletion(int millisecondsTimeout)
        {
            try
            {
                lock (this.stageTasks)
                {
                    // An empty pipeline is a caller error; this InvalidOperationException is not
                    // an AggregateException, so it passes the catch below unchanged.
                    if (this.stageTasks.Count == 0)
                    {
                        throw new InvalidOperationException("No task to manage");
                    }

                    Task[] tasks = new Task[this.stageTasks.Count];
                    for (int i = 0; i < this.stageTasks.Count; i++)
                    {
                        // The continuation, not the stage task, is awaited, so OnTaskCompleted has
                        // run for a stage before WaitAll counts it. Result is read only for
                        // RanToCompletion because reading it on a faulted or cancelled task
                        // throws; those cases count as false. The continuation carries no token,
                        // so after a cancel it still waits for its stage to end and records that
                        // stage's outcome.
                        tasks[i] = ((Task<bool>)this.stageTasks[i]).ContinueWith(
                            antecedent =>
                            {
                                this.OnTaskCompleted(
                                    antecedent.Status == TaskStatus.RanToCompletion ? antecedent.Result : false,
                                    antecedent.Exception, 
                                    antecedent.IsCanceled);
                            });


                        bool lockTaken = false;
                        try
                        {
                            // Once the token has fired, the remaining registered tasks are left
                            // unstarted.
                            this.cancelLock.Enter(ref lockTaken);
                            if (!this.CancellationToken.IsCancellationRequested)
                            {
                                this.stageTasks[i].Start();
                            }
                        }
                        finally
                        {
                            if (lockTaken) this.cancelLock.Exit();
                        }
                    }

                    // WaitAll returns false on timeout; the timeout is then handled as a failed
                    // stage: HasError is set, a TimeoutException is recorded and the stages still
                    // running are signalled to cancel.
                    if (!Task.WaitAll(tasks, millisecondsTimeout))
                    {
                        this.OnTaskCompleted(false, new TimeoutException("The pipeline stages did not finish in time."), false);
                    }
                }
            }
            catch (AggregateException e)
            {
                // Cancellation entries are swallowed; any other exception is rethrown inside a new
                // AggregateException. Stage failures do not show up here: they appear through
                // Exception and HasError.
                e.Handle(x =>
                {
                    if (x is OperationCanceledException)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                });
            }
        }

        /// <summary>
        /// Runs once for each stage when it ends, and once for a timed-out wait. Example: a stage
        /// throws, so success is false, error is set and cancelled is false; HasError becomes true,
        /// the exception is recorded and the token is cancelled, which signals every other stage.
        /// </summary>
        private void OnTaskCompleted(bool success, Exception error, bool cancelled)
        {
            if (!success)
            {
                this.HasError = true;
            }

            if (error != null)
            {
                lock (this.stageExceptions)
                {
                    this.stageExceptions.Add(error);
                }
            }

            // A stage that ended Canceled only reflects a cancel already requested, so it does not
            // request another.
            if (!cancelled)
            {
                if (!success || error != null)
                {
                    bool lockTaken = false;
                    try
                    {
                        // The lock pairs with the check-and-Start in RunToCompletion, and the
                        // IsCancellationRequested test lets only the first failing stage call
                        // Cancel.
                        this.cancelLock.Enter(ref lockTaken);
                        if (!this.tokenSource.IsCancellationRequested)
                        {
                            // signal the stages that they should cancel
                            this.tokenSource.Cancel();
                        }
                    }
                    finally
                    {
                        if (lockTaken) this.cancelLock.Exit();
                    }
                }
            }
        }
    }
}
