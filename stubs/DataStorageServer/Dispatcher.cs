// Stand-in for the data storage servers: calls a service object for each SOAP request, by action,
// the way a WCF service host would, and writes its reply, out parameters and faults.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.Xml;

namespace DataStorageServer
{
    public class Dispatcher
    {
        private readonly object mService;
        private readonly Dictionary<string, OperationDescription> mOperations = new Dictionary<string, OperationDescription>();

        /// <summary>
        /// Serves every operation of the given service contracts, which the service implements.
        /// </summary>
        public Dispatcher(object service, params Type[] contracts)
        {
            mService = service;
            foreach (Type contract in contracts)
                foreach (OperationDescription operation in ContractDescription.GetContract(contract).Operations)
                    mOperations[operation.Messages[0].Action] = operation;
        }

        public Message Dispatch(Message request, MessageVersion version)
        {
            Message reply;
            OperationDescription operation;
            if (!mOperations.TryGetValue(request.Headers.Action, out operation))
            {
                // In this stub an unknown action gets a plain sender fault with this text, whereas
                // a WCF host answers it with its ActionNotSupported fault.
                reply = FaultMessage(new FaultException("No operation for action " + request.Headers.Action), null, version);
            }
            else
            {
                try
                {
                    // Only exceptions thrown by the service method itself become faults here; one
                    // raised while reading the arguments leaves Dispatch, whereas a WCF host would
                    // still send a fault.
                    reply = Invoke(operation, request, version);
                }
                catch (TargetInvocationException e)
                {
                    reply = FaultMessage(e.InnerException, operation, version);
                }
            }
            reply.Headers.RelatesTo = request.Headers.MessageId;
            return reply;
        }

        private Message Invoke(OperationDescription operation, Message request, MessageVersion version)
        {
            MethodInfo method = operation.SyncMethod;
            MessageDescription input = operation.Messages[0];
            MessageDescription output = operation.Messages[1];

            // [MessageContract] types travel whole, as the message itself.
            if (input.MessageType != null)
            {
                object argument = TypedMessageConverter.Create(input.MessageType, input.Action).FromMessage(request);
                object result = method.Invoke(mService, new object[] { argument });
                return TypedMessageConverter.Create(output.MessageType, output.Action).ToMessage(result, version);
            }

            ParameterInfo[] parameters = method.GetParameters();
            object[] arguments = new object[parameters.Length];
            using (XmlDictionaryReader reader = request.GetReaderAtBodyContents())
            {
                reader.ReadStartElement(input.Body.WrapperName, input.Body.WrapperNamespace);
                foreach (MessagePartDescription part in input.Body.Parts)
                {
                    int index = Array.FindIndex(parameters, p => p.Name == part.Name);
                    arguments[index] = new DataContractSerializer(part.Type, part.Name, part.Namespace).ReadObject(reader, false);
                }
            }

            object returnValue = method.Invoke(mService, arguments);

            List<KeyValuePair<MessagePartDescription, object>> values = new List<KeyValuePair<MessagePartDescription, object>>();
            if (output.Body.ReturnValue != null && output.Body.ReturnValue.Type != typeof(void))
                values.Add(new KeyValuePair<MessagePartDescription, object>(output.Body.ReturnValue, returnValue));
            foreach (MessagePartDescription part in output.Body.Parts)
                values.Add(new KeyValuePair<MessagePartDescription, object>(part, arguments[Array.FindIndex(parameters, p => p.Name == part.Name)]));

            return Message.CreateMessage(version, output.Action, new PartsBodyWriter(output.Body, values));
        }

        /// <summary>
        /// A fault the contract declares travels with its detail and the contract's fault action;
        /// any other failure as a plain fault with its message.
        /// </summary>
        private static Message FaultMessage(Exception error, OperationDescription operation, MessageVersion version)
        {
            // A failure that is not a FaultException reaches the client with its own message here,
            // whereas a WCF host without exception details enabled sends a generic internal-error
            // text.
            FaultException fault = error as FaultException ?? new FaultException(error.Message);
            Type detailType = fault.GetType().IsGenericType ? fault.GetType().GetGenericArguments()[0] : null;
            FaultDescription description = operation == null ? null : operation.Faults.FirstOrDefault(f => f.DetailType == detailType);
            string action = description != null ? description.Action : fault.Action;
            FaultCode code = fault.Code ?? FaultCode.CreateSenderFaultCode(null);
            if (detailType == null)
                return Message.CreateMessage(version, code, fault.Message, action);
            return Message.CreateMessage(version, code, fault.Message, fault.GetType().GetProperty("Detail").GetValue(fault), action);
        }

        /// <summary>
        /// Writes the response wrapper with the return value and out parameters, each by the data
        /// contract serializer under its part name.
        /// </summary>
        private class PartsBodyWriter : BodyWriter
        {
            private readonly MessageBodyDescription mBody;
            private readonly List<KeyValuePair<MessagePartDescription, object>> mValues;

            public PartsBodyWriter(MessageBodyDescription body, List<KeyValuePair<MessagePartDescription, object>> values)
                : base(true)
            {
                mBody = body;
                mValues = values;
            }

            protected override void OnWriteBodyContents(XmlDictionaryWriter writer)
            {
                writer.WriteStartElement(mBody.WrapperName, mBody.WrapperNamespace);
                foreach (KeyValuePair<MessagePartDescription, object> value in mValues)
                    new DataContractSerializer(value.Key.Type, value.Key.Name, value.Key.Namespace).WriteObject(writer, value.Value);
                writer.WriteEndElement();
            }
        }
    }
}
