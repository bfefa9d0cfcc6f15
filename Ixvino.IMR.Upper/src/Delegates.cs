/*
 * Callback signatures for deployment and message forwarding: deploy start with its types and
 * session ids, deploy failures, restart, and redirect of an UpperMessage.
 */
using System;
using Ixvino.IMR.Model;

namespace Ixvino.IMR.Upper
{
    public delegate void BeginDeployEventHandler(string[] deploytype, Guid sessionid, string websocketsessionid);

    public delegate void EndDeployExceptionEventHandler(string[] deploytype, string websocketsessionid);

    public delegate void ReStartEventHandler(UpperMessage message);

    public delegate void DeployExceptionEventHandler(Exception ex, string websocketsessionid);

    public delegate void RedirectMessageEventHandler(UpperMessage message);
}
