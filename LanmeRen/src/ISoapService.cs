/*
 * SoapService's contract: Login and Execute report only whether a request was sent, and results
 * arrive later through the events.
 */
using System;

namespace LanmeRen
{
    public interface ISoapService
    {
        event EventHandler<int> loginResultEvent;
        event EventHandler<string> executeCmdResultEvent;
        bool Login(string username, string password);
        bool Execute(int cmd, int sessionId, string data);
        void CommServiceStatus(bool status);
        void Reset();
    }
}
