/*
 * Queues mobile commands for the server through ISoapService and routes each reply to the one
 * callback registered for that command. A successful login stores the session id, switches
 * ExecuteCmd to queueing and starts a background task that sends one queued command at a time
 * while connected, waiting up to 15 seconds for each reply. Replies arrive in OnExecuteCmdResult:
 * the first two characters name the command, the matching callback runs on the UI thread, and the
 * finally block releases the sender task. Connection state comes from "NetworkAvailable" messages.
 * Logout stops the task, then resets the service and every registration.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace LanmeRen
{
    public class SolvetorServiceManager
    {
        /// <summary>
        /// Commands are sent as their number, and response routing uses it as a two-digit key, e.g.
        /// FindReader 16 gives "16" and SetIpPort 1 gives "01".
        /// </summary>
        public enum MobileCommands
        {
            None = 0,
            // Global commands
            SetIpPort = 1,
            ShutItDown = 2,
            // Misc commands supported by mobile device
            GetHotkeys = 10,
            ExecuteHotkey = 11,
            GetEvents = 12,
            GetUiStrings = 13,
            GetLocations = 14,
            GetDevices = 15,
            FindReader = 16,
            GetStatus = 17,
            GetLogByName = 18,
            GetLogByCode = 19,
            GetLogByDevice = 20,
            ExecuteIoCmd = 21,
            ExecuteReaderCmd = 22,
            ToggleUserEnabled = 23,
            GetQueryResults = 24,
            GetDisabledCards = 25,
            EnableCard = 26,
            RefineSearch = 27,
            GetLoadSizes = 28,
            SelectLocation = 29,
           
            Logout = 50,
        };

        private ISoapService soapService;
        /// <summary>
        /// Written from "NetworkAvailable" messages and read by the sender task. Commands stay
        /// queued while it is false.
        /// </summary>
        private ThreadSafeScalar<bool> _isConnected = new ThreadSafeScalar<bool>(false);
        private ThreadSafeScalar<bool> _shutDownTask = new ThreadSafeScalar<bool>(false);
        private LoginNotificationCallback _LoginNotification;

        private int _sessionId;
        /// <summary>
        /// Keyed by the two-digit command string, with at most one callback per command.
        /// </summary>
        private Dictionary<string, ExecuteNotificationCallback> _ExecuteCmdNotification = new Dictionary<string, ExecuteNotificationCallback>();
        private ConcurrentQueue<cmdStruct> _CmdQ = new ConcurrentQueue<cmdStruct>();
        private Task SendTask;
        /// <summary>
        /// Set means no command is waiting for a reply. It starts set, the sender task resets it
        /// before each send, and OnExecuteCmdResult sets it again.
        /// </summary>
        private ManualResetEventSlim _myLock = new ManualResetEventSlim(true);
        /// <summary>
        /// Set by the sender task when it exits, so that Logout can wait for it.
        /// </summary>
        private ManualResetEventSlim _shutdownSync = new ManualResetEventSlim(false);

        private struct cmdStruct
        {
            public MobileCommands cmd;
            public string data;
        }

        // all SOLVETOR login interface operations are serialized 
        private delegate bool ExecuteCommandDelegate(MobileCommands cmd, string data);
        /// <summary>
        /// Null until a login succeeds, then QueueCmd. Logout swaps in DummyProcessing so that
        /// ExecuteCmd refuses new work. Before login, invoking it throws, and ExecuteCmd catches
        /// that and returns false.
        /// </summary>
        private ExecuteCommandDelegate _executeProcessing;

        private IThreadService _threadService = DependencyService.Get<IThreadService>();

        /// <summary>
        /// Hooks the service's login and command-result events and subscribes to "NetworkAvailable"
        /// messages from SocketService.
        /// </summary>
        public SolvetorServiceManager(ISoapService service)
        {
            _sessionId = -1;
            soapService = service;
            service.loginResultEvent += OnLoginResult;
            service.executeCmdResultEvent += OnExecuteCmdResult;

            MessagingCenter.Subscribe<SocketService, string>(this, "NetworkAvailable", (sender, arg) =>
            {
                ProcessEventMsg(arg);
            });
        }

        /// <summary>
        /// Clears the shutdown flag first so that a task started after a logout runs its loop.
        /// </summary>
        private void StartTask()
        {
            _shutDownTask.Value = false;
            SendTask = new Task(() => { ExecuteCommandTask(); });
            SendTask.Start();
        }

        private int GetSessionId()
        {
            return _sessionId;
        }

        private void ProcessEventMsg(string arg)
        {
            try
            {
                // Treated as connected when the argument ends in "rue", as "True" and "true" do.
                _isConnected.Value = arg.EndsWith("rue");
                soapService.CommServiceStatus(_isConnected.Value);
            }
            catch (Exception exc)
            {
                MiscUtils.DebugException(string.Format("ProcessEventMsg: {0}", exc.Message));
            }
        }

        /// <summary>
        /// Polls every 50 ms while the queue is empty or the connection is down. When Execute
        /// accepts a command, the loop waits up to 15000 ms for OnExecuteCmdResult to set _myLock
        /// and sets it itself on timeout, so at most one command waits for a reply. Exits once
        /// _shutDownTask is true and then signals _shutdownSync.
        /// </summary>
        private void ExecuteCommandTask()
        {
            while (_shutDownTask.Value == false)
            {
                if ((_CmdQ.Count() > 0) && _isConnected.Value == true)
                {
                    _myLock.Reset();

                    cmdStruct cmd = _CmdQ.Dequeue();
                    if( soapService.Execute((int)cmd.cmd, _sessionId, cmd.data ) )
                    {
                        if( _myLock.Wait(15000) == false)
                        {
                            _myLock.Set();
                        }
                    }

                }
                else
                {
                    _threadService.Sleep(50);
                }
            }

            _shutdownSync.Set();
            App.DebugOut("Exiting ExecuteCommandTask");
        }

        /// <summary>
        /// register a single command response handler, by default you can have only one 
        /// </summary>
        public void RegisterCmdResponseDelegates(MobileCommands cmd, ExecuteNotificationCallback callback)
        {
            // if this response has already been registered remove the old one
            string cmdKey = string.Format("{0:D2}", (int)cmd);
            // Registering again replaces the earlier callback instead of adding a second one.
            if (_ExecuteCmdNotification.ContainsKey(cmdKey))
            {
                UnregisterCmdResponseDelegates(cmd);
            }

            _ExecuteCmdNotification.Add(cmdKey, callback);
        }

        public void UnregisterCmdResponseDelegates(MobileCommands cmd)
        {
            string cmdKey = string.Format("{0:D2}", (int)cmd);
            // Removing a command that was never registered does nothing.
            _ExecuteCmdNotification.Remove(cmdKey);
        }
        
       
        /// <summary>
        /// Login to the SOLVETOR Server
        /// </summary>
        /// <param name="loginCallback">Callback executed on completions</param>
        /// <returns>true if login query successfully</returns>
        public delegate void LoginNotificationCallback(int id);
        /// <summary>
        /// Stores the callback, which OnLoginResult later invokes on the UI thread with the raw
        /// result. Returns what soapService.Login returns, and false if it throws.
        /// </summary>
        public bool Login(string username, string password, LoginNotificationCallback loginCallback)
        {
            try
            {
                _LoginNotification = loginCallback;

                return soapService.Login(username, password);
            }
            catch (Exception exc)
            {
                MiscUtils.DebugException(string.Format("Login: {0}", exc.Message));
            }
            return false;
        }

        private void OnLoginResult(object sender, int result)
        {
            // valid login results are positive or below -20
            if(result > 0 || result < SoapService.ERROR_RESPONSE_RANGE)
            {
                // extract the session id from the response
                _sessionId = ( result >> 4 ) & 0xFFFFFFF;

                // From here on ExecuteCmd queues commands and the sender task sends them.
                _executeProcessing = QueueCmd;

                StartTask();
            }
            // The callback receives the result on a failed login too.
            if (_LoginNotification != null)
            {
                InvokeOnUiThreadAsync(() =>
                {
                    _LoginNotification.Invoke(result);
                });
            }
        }

        /// <summary>
        /// When connected, it first refuses new ExecuteCmd calls, drops pending commands and waits
        /// up to 20 s for any reply still due. The Logout command is queued straight through
        /// QueueCmd, bypassing the dummy. It then waits up to 5 s for the task to pick that command
        /// up, which resets _myLock. Next it stops the task, waits up to 20 s for it to exit and
        /// resets _shutdownSync for the next login. Connected or not, the service is reset and all
        /// callbacks and queued commands are cleared.
        /// </summary>
        public void Logout(bool isConnected)
        {
            Stopwatch watch = Stopwatch.StartNew();
            if( isConnected)
            {
                _executeProcessing = DummyProcessing;
                _CmdQ.Clear();
                _myLock.Wait(20000);
                QueueCmd(MobileCommands.Logout, " ");
                App.DebugOut("Waiting for Task Thread Exit");
                while( _myLock.IsSet && watch.Elapsed < TimeSpan.FromSeconds(5))
                {
                    _threadService.Sleep(10);
                }
                _shutDownTask.Value = true;
                _shutdownSync.Wait(20000);
                _shutdownSync.Reset();
            }

            soapService.Reset();
            _ExecuteCmdNotification.Clear();
            _CmdQ.Clear();

            App.DebugOut("Exiting SolvetorServiceManager.Logout");
        }

        /// <summary>
        /// Queue a command for execution on the server
        /// </summary>
        /// <param name="data">Optional parameter for command</param>
        /// <returns>true if command was queue'd for processing </returns>
        public bool ExecuteCmd(MobileCommands cmd, string data)
        {

            try
            {
                // None is rejected without being queued.
                if (cmd == MobileCommands.None)
                {
                    return false;
                }

                return _executeProcessing.Invoke(cmd, data);
            }
            catch (Exception exc)
            {
                MiscUtils.DebugException(string.Format("ExecuteCmd: {0}", exc.Message));
            }
            return false;
        }

        private bool DummyProcessing(MobileCommands cmd, string data)
        {
            return false;
        }

        private bool QueueCmd(MobileCommands cmd, string data)
        {
            try
            {
                App.DebugOut(string.Format("Queing cmd: {0}", cmd));
                cmdStruct s;
                s.cmd = cmd;
                s.data = data;
                _CmdQ.EnqueueUnique(s);

                return true;
            }
            catch (Exception exc)
            {
                MiscUtils.DebugException(string.Format("QueueCmd: {0}", exc.Message));
            }
            return false;
        }


        /// <summary>
        /// Delegate that must be defined by the client to receive asynchronous command responses
        /// </summary>
        /// <param name="data">response data of the command</param>
        public delegate void ExecuteNotificationCallback(string data);

        /// <summary>
        /// The first two characters select the callback and the rest becomes its data, e.g.
        /// "16Results" calls the FindReader callback with "Results", and a bare "16" passes "".
        /// Replies shorter than two characters, or with no registered callback, are dropped.
        /// _myLock is set in every case so the sender task can move on.
        /// </summary>
        private void OnExecuteCmdResult(object sender, string data)
        {
            try
            {
                if (data.Length > 1)
                {
                    string key = data.Substring(0, 2);
                    if (data.Length > 2)
                        data = data.Substring(2);
                    else
                        data = "";
                    if (_ExecuteCmdNotification.ContainsKey(key))
                    {
                        ExecuteNotificationCallback callback = _ExecuteCmdNotification[key];
                        InvokeOnUiThreadAsync(() =>
                        {
                            callback.Invoke(data);
                        });
                    }
                }
            }
            catch (Exception exc)
            {
                MiscUtils.DebugException(string.Format("OnExecuteCmdResult:{0}", exc.Message));
            }
            finally
            {
                _myLock.Set();
            }
        }


        /// <summary>
        /// Runs the action on the main thread and completes the returned task with null, or logs
        /// the exception and faults the task with it. Callers here do not await it, so failures
        /// show only in the log.
        /// </summary>
        private Task InvokeOnUiThreadAsync(Action action)
        {
            var tcs = new TaskCompletionSource<object>();
            Device.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    action();
                    tcs.SetResult(null);
                }
                catch (Exception exc)
                {
                    MiscUtils.DebugException(string.Format("SolvetorServ.InvokeOnUiThreadAsync: {0}", exc.Message));
                    if (exc.InnerException != null)
                        MiscUtils.DebugException(exc.InnerException.Message);
                    tcs.SetException(exc);
                }
            });
            return tcs.Task;
        }
    }

}
