// In the form of the WCF client that svcutil generates, with the event-based async pattern,
// for the IMelmeTixService contract beside it.

[System.CodeDom.Compiler.GeneratedCode("System.ServiceModel", "4.0.0.0")]
public partial class LoginCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs
{
    private object[] results;

    public LoginCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) :
            base(exception, cancelled, userState)
    {
        this.results = results;
    }

    public int Result
    {
        get
        {
            base.RaiseExceptionIfNecessary();
            return ((int)(this.results[0]));
        }
    }
}

[System.CodeDom.Compiler.GeneratedCode("System.ServiceModel", "4.0.0.0")]
public partial class ExecuteCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs
{
    private object[] results;

    public ExecuteCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) :
            base(exception, cancelled, userState)
    {
        this.results = results;
    }

    public string Result
    {
        get
        {
            base.RaiseExceptionIfNecessary();
            return ((string)(this.results[0]));
        }
    }
}

[System.CodeDom.Compiler.GeneratedCode("System.ServiceModel", "4.0.0.0")]
public partial class MelmeTixServiceClient : System.ServiceModel.ClientBase<IMelmeTixService>, IMelmeTixService
{
    private BeginOperationDelegate onBeginLoginDelegate;
    private EndOperationDelegate onEndLoginDelegate;
    private System.Threading.SendOrPostCallback onLoginCompletedDelegate;
    private BeginOperationDelegate onBeginExecuteDelegate;
    private EndOperationDelegate onEndExecuteDelegate;
    private System.Threading.SendOrPostCallback onExecuteCompletedDelegate;
    private BeginOperationDelegate onBeginCloseDelegate;
    private EndOperationDelegate onEndCloseDelegate;
    private System.Threading.SendOrPostCallback onCloseCompletedDelegate;

    public MelmeTixServiceClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) :
            base(binding, remoteAddress)
    {
    }

    public event System.EventHandler<LoginCompletedEventArgs> LoginCompleted;
    public event System.EventHandler<ExecuteCompletedEventArgs> ExecuteCompleted;
    public event System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> OpenCompleted;
    public event System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> CloseCompleted;

    System.IAsyncResult IMelmeTixService.BeginLogin(string username, string password, System.AsyncCallback callback, object asyncState)
    {
        return base.Channel.BeginLogin(username, password, callback, asyncState);
    }

    int IMelmeTixService.EndLogin(System.IAsyncResult result)
    {
        return base.Channel.EndLogin(result);
    }

    private System.IAsyncResult OnBeginLogin(object[] inValues, System.AsyncCallback callback, object asyncState)
    {
        string username = ((string)(inValues[0]));
        string password = ((string)(inValues[1]));
        return ((IMelmeTixService)(this)).BeginLogin(username, password, callback, asyncState);
    }

    private object[] OnEndLogin(System.IAsyncResult result)
    {
        int retVal = ((IMelmeTixService)(this)).EndLogin(result);
        return new object[] { retVal };
    }

    private void OnLoginCompleted(object state)
    {
        InvokeAsyncCompletedEventArgs e = ((InvokeAsyncCompletedEventArgs)(state));
        this.LoginCompleted?.Invoke(this, new LoginCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
    }

    public void LoginAsync(string username, string password)
    {
        if ((this.onBeginLoginDelegate == null))
        {
            this.onBeginLoginDelegate = new BeginOperationDelegate(this.OnBeginLogin);
            this.onEndLoginDelegate = new EndOperationDelegate(this.OnEndLogin);
            this.onLoginCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnLoginCompleted);
        }
        base.InvokeAsync(this.onBeginLoginDelegate, new object[] { username, password }, this.onEndLoginDelegate, this.onLoginCompletedDelegate, null);
    }

    System.IAsyncResult IMelmeTixService.BeginExecute(int cmd, int sessionId, string data, System.AsyncCallback callback, object asyncState)
    {
        return base.Channel.BeginExecute(cmd, sessionId, data, callback, asyncState);
    }

    string IMelmeTixService.EndExecute(System.IAsyncResult result)
    {
        return base.Channel.EndExecute(result);
    }

    private System.IAsyncResult OnBeginExecute(object[] inValues, System.AsyncCallback callback, object asyncState)
    {
        int cmd = ((int)(inValues[0]));
        int sessionId = ((int)(inValues[1]));
        string data = ((string)(inValues[2]));
        return ((IMelmeTixService)(this)).BeginExecute(cmd, sessionId, data, callback, asyncState);
    }

    private object[] OnEndExecute(System.IAsyncResult result)
    {
        string retVal = ((IMelmeTixService)(this)).EndExecute(result);
        return new object[] { retVal };
    }

    private void OnExecuteCompleted(object state)
    {
        InvokeAsyncCompletedEventArgs e = ((InvokeAsyncCompletedEventArgs)(state));
        this.ExecuteCompleted?.Invoke(this, new ExecuteCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
    }

    public void ExecuteAsync(int cmd, int sessionId, string data, object userState)
    {
        if ((this.onBeginExecuteDelegate == null))
        {
            this.onBeginExecuteDelegate = new BeginOperationDelegate(this.OnBeginExecute);
            this.onEndExecuteDelegate = new EndOperationDelegate(this.OnEndExecute);
            this.onExecuteCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnExecuteCompleted);
        }
        base.InvokeAsync(this.onBeginExecuteDelegate, new object[] { cmd, sessionId, data }, this.onEndExecuteDelegate, this.onExecuteCompletedDelegate, userState);
    }

    private System.IAsyncResult OnBeginClose(object[] inValues, System.AsyncCallback callback, object asyncState)
    {
        return ((System.ServiceModel.ICommunicationObject)(this)).BeginClose(callback, asyncState);
    }

    private object[] OnEndClose(System.IAsyncResult result)
    {
        ((System.ServiceModel.ICommunicationObject)(this)).EndClose(result);
        return null;
    }

    private void OnCloseCompleted(object state)
    {
        InvokeAsyncCompletedEventArgs e = ((InvokeAsyncCompletedEventArgs)(state));
        this.CloseCompleted?.Invoke(this, new System.ComponentModel.AsyncCompletedEventArgs(e.Error, e.Cancelled, e.UserState));
    }

    public void CloseAsync()
    {
        if ((this.onBeginCloseDelegate == null))
        {
            this.onBeginCloseDelegate = new BeginOperationDelegate(this.OnBeginClose);
            this.onEndCloseDelegate = new EndOperationDelegate(this.OnEndClose);
            this.onCloseCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnCloseCompleted);
        }
        base.InvokeAsync(this.onBeginCloseDelegate, null, this.onEndCloseDelegate, this.onCloseCompletedDelegate, null);
    }
}
