// Stand-in for WCF's UserName message credential on Mono, where no message security
// carries it for the duplex net.tcp contract. The client sends the distributor's name
// and password as the message headers UserName and Password (namespace
// RootPA.RootPAServiceIfc); before each operation runs, this endpoint behaviour hands
// them to the UserNamePasswordValidator that the service's serviceCredentials name.
using System;
using System.Reflection;
using System.IdentityModel.Selectors;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Configuration;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace UserNameCredential
{
    public class UserNameHeaderBehavior : IEndpointBehavior
    {
        public const string Namespace = "RootPA.RootPAServiceIfc";

        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
            UserNamePasswordValidator validator = endpointDispatcher.ChannelDispatcher.Host.Description
                .Behaviors.Find<ServiceCredentials>().UserNameAuthentication.CustomUserNamePasswordValidator;
            foreach (DispatchOperation operation in endpointDispatcher.DispatchRuntime.Operations)
            {
                operation.Invoker = new ValidatingInvoker(operation.Invoker, validator);
            }
        }

        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters) { }
        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime) { }
        public void Validate(ServiceEndpoint endpoint) { }
    }

    public class UserNameHeaderElement : BehaviorExtensionElement
    {
        public override Type BehaviorType
        {
            get { return typeof(UserNameHeaderBehavior); }
        }

        protected override object CreateBehavior()
        {
            return new UserNameHeaderBehavior();
        }
    }

    class ValidatingInvoker : IOperationInvoker
    {
        private readonly IOperationInvoker inner;
        private readonly UserNamePasswordValidator validator;

        public ValidatingInvoker(IOperationInvoker inner, UserNamePasswordValidator validator)
        {
            this.inner = inner;
            this.validator = validator;
        }

        public bool IsSynchronous
        {
            get { return inner.IsSynchronous; }
        }

        public object[] AllocateInputs()
        {
            return inner.AllocateInputs();
        }

        public object Invoke(object instance, object[] inputs, out object[] outputs)
        {
            MessageHeaders headers = OperationContext.Current.IncomingMessageHeaders;
            try
            {
                validator.Validate(ReadHeader(headers, "UserName"), ReadHeader(headers, "Password"));
            }
            catch (Exception e)
            {
                // Mono hands an exception to the client at once only in this wrapping.
                throw new TargetInvocationException(e);
            }
            return inner.Invoke(instance, inputs, out outputs);
        }

        /// <summary>
        /// Asynchronous operations skip the header check in this stub and run unvalidated, whereas
        /// WCF's UserName message credential is validated for every incoming message, whichever way
        /// the operation is invoked.
        /// </summary>
        public IAsyncResult InvokeBegin(object instance, object[] inputs, AsyncCallback callback, object state)
        {
            return inner.InvokeBegin(instance, inputs, callback, state);
        }

        public object InvokeEnd(object instance, out object[] outputs, IAsyncResult result)
        {
            return inner.InvokeEnd(instance, out outputs, result);
        }

        private static string ReadHeader(MessageHeaders headers, string name)
        {
            int index = headers.FindHeader(name, UserNameHeaderBehavior.Namespace);
            return index < 0 ? null : headers.GetHeader<string>(index);
        }
    }
}
