/*
 * Sends login and command requests to the remote service over WCF, creating a new client for each
 * request from the address and port in Settings. Arguments are encrypted with the aes helper in
 * CBC mode and sent as strings. The completion handlers decode or map the reply, retry timeouts
 * through RetryMessage and close the client. The result reaches subscribers only after the close
 * finishes: it is parked in a SoapCloser that OnCloseComplete runs, which raises loginResultEvent
 * or executeCmdResultEvent. Shared across calls are _retryParms, which keeps the last request for
 * resending, _sendTimeOut, and the single pending _commCloser.
 */
using System;
using System.ServiceModel;
using LanmeRen.Helpers;
using System.ComponentModel;
using System.Collections.Generic;

namespace LanmeRen
{
    class SoapService : ISoapService
    {
        /// <summary>
        /// Failure codes for login results. OnLoginComplete itself raises -1, -5 or -20, and any
        /// other value comes from the server's login reply.
        /// </summary>
        public const int SYSTEM_FAILURE_RESPONSE = -1;
        public const int LOGIN_FAILURE_RESPONSE = -2;
        public const int UNAUTHORIZED_FOR_MOBILE_RESPONSE = -3;
        public const int CLIENT_VERSION_MISMATCH_RESPONSE = -4;
        public const int HOST_ADDRESS_NOT_FOUND = -5;
        public const int NETWORK_MISMATCH_RESPONSE = -10;
        public const int NETWORK_TIMEOUT_RESPONSE = -20;
        public const int ERROR_RESPONSE_RANGE = -20;
        public event EventHandler<int> loginResultEvent;
        public event EventHandler<string> executeCmdResultEvent;
        private delegate void RetryMessageDelegate();
        /// <summary>
        /// Arguments of the last request, kept so a timeout can resend it. parm1 is the username
        /// for Login and the data string for Execute, and retryCount is shared by both kinds of
        /// request.
        /// </summary>
        private struct RetryParms
        {
            public int retryCount;
            public int cmd;
            public int sessionid;
            public string parm1;
            public string parm2;
        }
        private RetryParms _retryParms;
        private TimeSpan _sendTimeOut;
        private aes _crypto;
        /// <summary>
        /// Commands whose replies are taken as plain text instead of being decrypted; the
        /// constructor adds only Logout.
        /// </summary>
        private List<int> _unencryptedReturnCmds;
        /// <summary>
        /// Execute sends only while this is true, and it is set from outside through
        /// CommServiceStatus.
        /// </summary>
        bool commServiceAvailable = false;
        /// <summary>
        /// Only one pending result is held here, so a new one replaces any not yet delivered.
        /// OnCloseComplete clears it after running it.
        /// </summary>
        private SoapCloser _commCloser;

        public SoapService()
        {
            _crypto = new aes();
            _unencryptedReturnCmds = new List<int>();
            _unencryptedReturnCmds.Add((int)SolvetorServiceManager.MobileCommands.Logout);
            Reset();
        }

        public void Reset()
        {
            _retryParms.retryCount = 0;
            // Returns to the three-second send timeout that Execute uses and that retries grow
            // from.
            _sendTimeOut = new TimeSpan(0, 0, 3);
        }

        private EndpointAddress GetEndpointAddress()
        {
            // Built on every request, so saved settings apply to the next call; with the default
            // port the URI ends in ":60001/MelmeTixService". An address or port that forms no
            // valid URI makes this throw, which Login and Execute catch and report as false.
            return new EndpointAddress("http://" + Settings.AddressSettings + ":" + Settings.PortSettings + "/MelmeTixService");
        }
        private MelmeTixServiceClient CreateClient()
        {
            var myBinding = new BasicHttpBinding();
            // Raised to the largest allowed size so large command replies are not rejected by the
            // binding.
            myBinding.MaxReceivedMessageSize = Int32.MaxValue;
            myBinding.MaxBufferSize = Int32.MaxValue;
            var myEndpoint = new EndpointAddress(GetEndpointAddress().Uri);

            MelmeTixServiceClient retClient = new MelmeTixServiceClient(myBinding, myEndpoint);
            retClient.LoginCompleted += OnLoginComplete;
            retClient.ExecuteCompleted += OnExecuteComplete;
            retClient.OpenCompleted += OnOpenComplete;
            // CloseClient removes the other three handlers but leaves this one, because the close
            // it starts must still report here; OnCloseComplete removes it.
            retClient.CloseCompleted += OnCloseComplete;
            return retClient;
        }

        /// <summary>
        /// Returns true only when an asynchronous close was started, meaning OnCloseComplete will
        /// follow; an already closed client is aborted and yields false. Communication and timeout
        /// errors are logged and end in Abort, and any other error is rethrown after Abort.
        /// </summary>
        private bool CloseClient(MelmeTixServiceClient client)
        {
            bool retVal = false;
            try
            {
                if (client != null)
                {
                    if (client.State != CommunicationState.Closed)
                    {
                        client.CloseAsync();
                        retVal = true;
                    }
                    else
                    {
                        client.Abort();
                    }
                    client.LoginCompleted -= OnLoginComplete;
                    client.ExecuteCompleted -= OnExecuteComplete;
                    client.OpenCompleted -= OnOpenComplete;
                }
            }
            catch(System.ServiceModel.CommunicationException ce)
            {
                MiscUtils.DebugException(ce, "Transport Comm Exception");
                client.Abort();
            }
            catch (System.TimeoutException te)
            {
                MiscUtils.DebugException(te, "Network Timeout (Transport), Please Retry");
                client.Abort();
            }
            catch (Exception e)
            {
                MiscUtils.DebugException(e, "Transport Other Exception");
                client.Abort();
                throw;
            }
            finally
            {
                client = null;
            }
            return retVal;
        }

        private void OnCloseComplete(object sender, AsyncCompletedEventArgs e)
        {
            try
            {
                MelmeTixServiceClient client = (MelmeTixServiceClient)sender;
                client.CloseCompleted -= OnCloseComplete;
                // Delivers the result parked by a completion handler, then clears it so it is not
                // delivered twice.
                if (_commCloser != null)
                {
                    _commCloser.FinishClose();
                }
                _commCloser = null;
            }
            catch (System.TimeoutException te)
            {
                MiscUtils.DebugException(te, "Network Timeout (Transport Close), Please Retry");
            }
            catch (Exception ex)
            {
                MiscUtils.DebugException(ex, "Transport Close");
            }
        }

        private void OnOpenComplete(object sender, AsyncCompletedEventArgs e)
        {
            try
            {
                MelmeTixServiceClient client = (MelmeTixServiceClient)sender;
            }
            catch (Exception ex)
            {
                MiscUtils.DebugException(ex, "Transport Open");
            }

        }

        public void CommServiceStatus(bool status)
        {
            commServiceAvailable = status;
        }
        public bool Login(string username, string password)
        {
            try
            {

                // Stored so RetryLogin can resend the same credentials after a timeout.
                _retryParms.parm1 = username;
                _retryParms.parm2 = password;
                App.DebugOut(String.Format("Sending Login: {0}", username));
                MelmeTixServiceClient client = CreateClient();
                if (client != null)
                {
                    // Login waits up to five minutes each way. Since _sendTimeOut keeps this
                    // value, later Execute calls use it too until Reset runs.
                    _sendTimeOut = new TimeSpan(0, 5, 0);
                    client.Endpoint.Binding.SendTimeout = _sendTimeOut;
                    
                    client.Endpoint.Binding.ReceiveTimeout = new TimeSpan(0, 5, 0);
                }
                else
                {
                    return false;
                }

                // Each credential is encrypted separately and turned into a string by the aes
                // helper before sending.
                byte[] encrypted = _crypto.Encrypt(username, aes.modeType.CBC);
                string stringUsername = _crypto.ByteArrayToString(encrypted);
                encrypted = _crypto.Encrypt(password, aes.modeType.CBC);
                string stringPassword = _crypto.ByteArrayToString(encrypted);
                
                client.LoginAsync(stringUsername, stringPassword);
                // True means only that the request went out; the outcome arrives through
                // OnLoginComplete and loginResultEvent.
                return true;
            }
            catch (Exception e)
            {
                MiscUtils.DebugException(e, "Transport Login");
            }
            return false;
        }

        private void RetryLogin()
        {
            Login(_retryParms.parm1, _retryParms.parm2);
        }

        private void OnLoginComplete(object sender, LoginCompletedEventArgs eventArgs)
        {
            MelmeTixServiceClient client = null;
            try
            {
                client = (MelmeTixServiceClient)sender;
                // With no subscribers the reply is ignored, and the code after the try just closes
                // the client.
                if (loginResultEvent != null)
                {
                    // Starts as a general failure, so errors other than a timeout or an unknown
                    // host report -1.
                    int retval = SYSTEM_FAILURE_RESPONSE;
                    if (eventArgs.Error != null)
                    {
                        App.DebugOut(String.Format("LOGIN ERROR: {0}", eventArgs.Error));
                        if (eventArgs.Error is System.TimeoutException)
                        {
                            retval = NETWORK_TIMEOUT_RESPONSE;
                            // When a retry is started, RetryMessage has already closed this
                            // client, so nothing more is done here. After three retries it falls
                            // through and reports -20.
                            if (RetryMessage(client, new RetryMessageDelegate(RetryLogin)))
                            {
                                return;
                            }
                        }
                        else if (eventArgs.Error is System.ServiceModel.EndpointNotFoundException)
                        {
                            retval = HOST_ADDRESS_NOT_FOUND;
                        }
                    }
                    else
                    {
                        retval = eventArgs.Result;
                        // A good reply clears the retry count for the next request.
                        _retryParms.retryCount = 0;
                    }
                    if (client != null)
                    {
                        if (client.State != CommunicationState.Closed)
                        {
                            // The code is delivered through LoginClose once the close completes;
                            // if the client is already closed, no result is parked.
                            _commCloser = new SoapCloser(sender, retval, LoginClose);
                        }
                        CloseClient(client);
                    }
                    return;
                }
            }
            catch (System.TimeoutException te)
            {
                MiscUtils.DebugException(te, "Network Timeout (Transport Login Response), Please Retry");
            }
            catch (Exception ex)
            {
                MiscUtils.DebugException(ex, "Transport Login Response");
            }
            if (client != null)
            {
                CloseClient(client);
            }
        }

        private void LoginClose(object sender, object parm)
        {
            loginResultEvent?.Invoke(sender, (int)parm);
        }

        /// <summary>
        /// Allows three resends: retryCount values 0, 1 and 2 pass, and the fourth timeout resets
        /// and returns false. Each resend adds one second to the send timeout, taking Execute from
        /// 3 s to 4, 5 and then 6 s, while Login sets its own five minutes before each send.
        /// </summary>
        private bool RetryMessage(MelmeTixServiceClient client,RetryMessageDelegate SendMessage)
        {
            if (_retryParms.retryCount++ < 3)
            {
                App.DebugOut(String.Format("Resending Command>>>> count: {0}, to: {1}",_retryParms.retryCount + 1, _sendTimeOut.Seconds));
                if (client != null)
                {
                    CloseClient(client);
                }
                int newTime = (int)_sendTimeOut.TotalSeconds + 1;
                _sendTimeOut = new TimeSpan(0, 0, newTime);
                SendMessage();
                return true;
            }
            Reset();
            return false;
        }
        public bool Execute(int cmd, int sessionId, string data)
        {
          
            try
            {
                MelmeTixServiceClient client = CreateClient();
                if (client != null)
                {
                    // A 30-second open, the current send timeout and a ten-minute receive wait
                    // apply to each command.
                    client.Endpoint.Binding.OpenTimeout = new TimeSpan(0, 0, 30);
                    client.Endpoint.Binding.SendTimeout = _sendTimeOut;
                    client.Endpoint.Binding.ReceiveTimeout = new TimeSpan(0, 10, 0);
                }
                else
                {
                    return false;
                }

                App.DebugOut(String.Format("Sending Execute: {0}:{1}:{2}", (SolvetorServiceManager.MobileCommands)cmd,sessionId, data));
                // When the service is marked unavailable, nothing is sent and false is returned,
                // although a client was already created.
                if (commServiceAvailable)
                {
                    // Saved before encrypting so that RetryExecute resends the plain data.
                    _retryParms.cmd = cmd;
                    _retryParms.sessionid = sessionId;
                    _retryParms.parm1 = data;
                    byte[] encrypted = _crypto.Encrypt(data, aes.modeType.CBC);
                    string stringData = _crypto.ByteArrayToString(encrypted);
                    // cmd is also passed as the user state, which OnExecuteComplete reads to learn
                    // which command the reply belongs to.
                    client.ExecuteAsync(cmd, sessionId, stringData, cmd);
                    return true;
                }
            }
            catch (Exception e)
            {
                MiscUtils.DebugException(e, "Transport Execute");
            }
            return false;
        }

        private void RetryExecute()
        {
            Execute(_retryParms.cmd, _retryParms.sessionid, _retryParms.parm1);
        }

        private void OnExecuteComplete(object sender, ExecuteCompletedEventArgs eventArgs)
        {
            int msgNumber = -1;
            MelmeTixServiceClient client = null;
            try
            {
                client = (MelmeTixServiceClient)sender;
                string data = "";
                // msgNumber stays -1 if reading the user state fails, and the error strings below
                // then begin with -01.
                msgNumber = (int)eventArgs.UserState;
                if (eventArgs.Error == null)
                {
                    _retryParms.retryCount = 0;
                    // Listed commands return plain text, and every other reply is turned back into
                    // bytes with StringToByteArray and decrypted in CBC mode.
                    if (_unencryptedReturnCmds.Contains(msgNumber))
                    {
                        data = eventArgs.Result;
                    }
                    else
                    {
                        byte[] encryptedBytes = _crypto.StringToByteArray(eventArgs.Result);
                        data = _crypto.Decrypt( encryptedBytes, aes.modeType.CBC);
                    }
                }
                else
                {
                    if (eventArgs.Error is System.TimeoutException)
                    {
                        if (RetryMessage(client, new RetryMessageDelegate(RetryExecute)))
                        {
                            return;
                        }
                        // Error replies use the layout number, -1, message, with each field ending
                        // in |; command 7 gives 07-1|Network Timeout|.
                        data = String.Format("{0:D2}-1|{1}|", msgNumber, "Network Timeout");
                    }
                    else
                    {
                        data = String.Format("{0:D2}-1|{1}|", msgNumber, eventArgs.Error);
                    }
                }
                if (client != null)
                {
                    if (client.State != CommunicationState.Closed)
                    {
                        // The string goes to executeCmdResultEvent through ExecClose once the
                        // close completes.
                        _commCloser = new SoapCloser(sender, data, ExecClose);
                    }
                    CloseClient(client);
                }
                return;
            }
            catch (System.TimeoutException te)
            {
                MiscUtils.DebugException(te, "Network Timeout (Transport Execute Response), Please Retry");
                if (client != null && client.State != CommunicationState.Closed)
                {
                    // Failures while handling the reply, such as a decrypt error, are reported
                    // with the exception's HResult and its inner one. The last field is empty when
                    // there is no inner exception.
                    _commCloser = new SoapCloser(sender, String.Format("{0:D2}-1|{1}|{2}|", msgNumber, te.HResult, te.InnerException?.HResult), ExecClose);
                }
            }
            catch (Exception ex)
            {
                MiscUtils.DebugException(ex, "Transport Execute Response");
                if (client != null && client.State != CommunicationState.Closed)
                {
                    _commCloser = new SoapCloser(sender, String.Format("{0:D2}-1|{1}|{2}|", msgNumber, ex.HResult, ex.InnerException?.HResult), ExecClose);
                }
            }

            if (client != null)
            {
                CloseClient(client);
            }
        }

        private void ExecClose(object sender, object parm)
        {
            executeCmdResultEvent?.Invoke(sender, (string)parm);
        }
    }
}
