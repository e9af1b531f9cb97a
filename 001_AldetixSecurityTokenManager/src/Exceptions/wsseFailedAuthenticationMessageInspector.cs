using System;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;
using System.ServiceModel;

namespace Aldetix.SecurityTokenManager.Exceptions {
  class wsseFailedAuthenticationMessageInspector : IClientMessageInspector {
    ClientRuntime clientRuntime;

    public wsseFailedAuthenticationMessageInspector(ClientRuntime clientRuntime) {
      this.clientRuntime = clientRuntime;
    }

    /// <summary>
    /// No state is passed to AfterReceiveReply, so the correlation object is always null.
    /// </summary>
    object IClientMessageInspector.BeforeSendRequest(ref Message request, IClientChannel channel) {
      Logger.Enter(Logger.TraceInfo);
      Logger.Exit(Logger.TraceInfo);
      return null;
    }
    /*
     * This hack is required as .Net does not have a seperate FaultException type to
     * encapsulate security exceptions. As a result we have to manually suck in security
     * faults so that we can encapsulate it into our STMException.
     * 
     * Note: this code is reasonably complex due to the namespace versioning of the
     * various security specifications. This code is generic and will work regardless of
     * the version of the security spec being implemented.
     */
    void IClientMessageInspector.AfterReceiveReply(ref Message reply, object correlationState) {
      Logger.Enter(Logger.TraceInfo);
      Logger.Write("wsseFailedAuthenticationMessageInspector", Logger.TraceVerbose);
      if (reply.IsFault) {
        bool mayBeSecurityFault;
        FaultCode fc;
        // Reading the fault consumes the message, so a buffered copy is kept; every path that does
        // not throw rebuilds the reply from it.
        MessageBuffer buffer = reply.CreateBufferedCopy(Int32.MaxValue);
        MessageFault mf = MessageFault.CreateFault(buffer.CreateMessage(), this.clientRuntime.MaxFaultSize);
        // In SOAP 1.1 the WS-Security code is the top-level code. In SOAP 1.2 it is the subcode
        // under Sender, so a non-Sender 1.2 fault is never matched.
        if (reply.Version.Envelope == EnvelopeVersion.Soap11) {
          mayBeSecurityFault = true;
          fc = mf.Code;
        }
        else {
          mayBeSecurityFault = mf.Code.IsSenderFault;
          fc = mf.Code.SubCode;
        }
        // A missing subcode or namespace cannot be a WS-Security fault, so the original reply is
        // restored unchanged.
        if(fc == null) {
          reply = buffer.CreateMessage();
          return;
        }
        if(fc.Namespace == null) {
          reply = buffer.CreateMessage();
          return;
        }
        if (mayBeSecurityFault) {
          // The security specification version that we are looking for in the namespace.
          // This could change in the future, in which case we will have to modify this code
          // to include additional namespaces.
          string ns = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";
          // Ordinal comparison is used because the namespace URI and local name must match
          // exactly.
          if (string.Compare(fc.Namespace, ns, StringComparison.Ordinal) == 0) {
            // The subcode name that we are looking for in the namespace.
            string name = "FailedAuthentication";
            if (string.Compare(fc.Name, name, StringComparison.Ordinal) == 0) {
              // Transform the MessageFault to a FaultException object.
              string faultAction = reply.Headers.Action;
              FaultException fe;
              if (!mf.HasDetail) {
                fe = new FaultException(mf, faultAction);
              }
              else {
                // We now know that this is one of the faults that we are expecting and contains a STSFault in the details.           
                string detailName = mf.GetReaderAtDetailContents().LocalName;
                // The detail is matched by local name only; this agrees with the data contract
                // name of BusinessContext.
                if (detailName == "STSFault") {
                  BusinessContext businessContext = mf.GetDetail<BusinessContext>();
                  // A typed fault lets callers read the business context from the FaultException.
                  fe = new FaultException<BusinessContext>(businessContext, mf.Reason, mf.Code, faultAction);
                }
                else {
                  fe = new FaultException(mf, faultAction);
                  Logger.Write("Unknown Fault Detail type.", Logger.TraceError);
                }
              }
              // The tricksey part.
              throw fe;
            }
          }
        }
        reply = buffer.CreateMessage();
      }
      Logger.Exit(Logger.TraceInfo);
    }
  }
}
