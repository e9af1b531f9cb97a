using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace Aldetix.SecurityTokenManager.Exceptions {
  /// <summary>
  /// Endpoint behaviour that puts the wsseFailedAuthenticationMessageInspector on the client
  /// runtime, so WS-Security failed-authentication faults reach the caller as FaultExceptions.
  /// </summary>
  class wsseFailedAuthenticationBehavior : IEndpointBehavior {
    bool enabled;

    /// <param name="enabled">When false, no inspector is added.</param>
    public wsseFailedAuthenticationBehavior(bool enabled) {
      this.enabled = enabled;
    }

    void IEndpointBehavior.AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters) {
    }

    void IEndpointBehavior.ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime) {
      if (enabled) {
        clientRuntime.ClientMessageInspectors.Add(new wsseFailedAuthenticationMessageInspector(clientRuntime));
      }
    }

    void IEndpointBehavior.ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher) {
    }

    void IEndpointBehavior.Validate(ServiceEndpoint endpoint) {
    }
  }
}
