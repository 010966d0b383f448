[System.CodeDom.Compiler.GeneratedCode("System.ServiceModel", "4.0.0.0")]
[System.ServiceModel.ServiceContractAttribute(Namespace = "http://vendor.example/services", ConfigurationName = "IMelmeTixService")]
public interface IMelmeTixService
{
    [System.ServiceModel.OperationContractAttribute(AsyncPattern = true, Action = "http://vendor.example/services/IMelmeTixService/Login", ReplyAction = "http://vendor.example/services/IMelmeTixService/LoginResponse")]
    System.IAsyncResult BeginLogin(string username, string password, System.AsyncCallback callback, object asyncState);

    int EndLogin(System.IAsyncResult result);

    [System.ServiceModel.OperationContractAttribute(AsyncPattern = true, Action = "http://vendor.example/services/IMelmeTixService/Execute", ReplyAction = "http://vendor.example/services/IMelmeTixService/ExecuteResponse")]
    System.IAsyncResult BeginExecute(int cmd, int sessionId, string data, System.AsyncCallback callback, object asyncState);

    string EndExecute(System.IAsyncResult result);
}
