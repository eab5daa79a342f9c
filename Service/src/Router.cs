using System;
using System.Collections.Generic;

using Fido.CTAP;

using Logger;

using Service.Event;
using Service.SecurityKeys;
using Service.ServiceManager;

using static Service.Constants;

namespace Service
{
    // The Router is always the direct target of request callback events from the Driver Proxy
    // It is currently only implemented to forward the request, no additionmal checks are performed
    public class Router
    {
        /// <summary>
        /// Created once by Init and never replaced, so every static member below assumes Init has
        /// already run.
        /// </summary>
        private static Router s_instance;                                          // Singleton for the Router instand

        /// <summary>
        /// Holds exactly one handler, chosen in the constructor from the running service name;
        /// requests naming any other destination throw KeyNotFoundException in OnPacketReceived.
        /// </summary>
        private Dictionary<SecurityKeyNames, FidoSecurityKey> SecurityKeys;

        /// <summary>
        /// Incremented for every forwarded request and wraps to 0 after 65535; ResponseReady
        /// compares against it to keep only the newest request's response.
        /// </summary>
        private ushort _taskID = 0;                                         // The task counter of the global instance improves debugging enourmously...

        // Event to be notified when the driver received a response. Subscription via OnDataReady
        private event EventHandler<RequestReceivedFromDriverEventArgs> RequestReceivedEventHandler;        // Internal callback for Proxy -> Serivice/Driver communication
        private event EventHandler<ResponseReadyForDriverEventArgs> ResponseReadyEventHandler;        // Internal callback for Service -> Proxy communication

        // Getter/Setter for the Driver event callback
        public static EventHandler<ResponseReadyForDriverEventArgs> OnDataReady
        {
            // Throws NullReferenceException if read or written before Init.
            get { return s_instance.ResponseReadyEventHandler; }
               set { s_instance.ResponseReadyEventHandler = value; }
        }

        /// <summary>
        /// Repeated calls do nothing; the first call also starts the network monitor.
        /// </summary>
        public static void Init()
        {
            if(s_instance == null)
            { 
                s_instance = new Router();
            }
        }

        // The constructor creates the standard class instance and assigns the main respomse processing function to the request event
        private Router()
        {
            SecurityKeys = new Dictionary<SecurityKeyNames, FidoSecurityKey>();

            // ServiceManager.Service must already be initialised, because its Name decides which
            // single key handler gets registered.
            if(ServiceManager.Service.Name == SecurityKeyNames.SmartPhone)
                SecurityKeys.Add(SecurityKeyNames.SmartPhone, new SmartPhoneSecurityKey());
            else
                SecurityKeys.Add(SecurityKeyNames.AccessKey, new AccessKeySecurityKey());

            RequestReceivedEventHandler += OnPacketReceived;

            // Connectivity polling starts together with the router, so the sync providers' network
            // events only arrive after Init.
            Utilities.NetworkConnectionMonitor.ConnectionMonitor.Start();
        }

        // This function is subscribed to incoming requests from the Proxy
        // It simply forwards the request to the default Security Key handler which currently does the same...
        public static void OnPacketReceived(object sender, RequestReceivedFromDriverEventArgs req)
        { 
            // Dictionary lookup throws if the destination has no registered handler.
            FidoSecurityKey securityKey = s_instance.SecurityKeys[req.DestinationID];
            CtapHid packet = req.Packet;

            // The id is incremented before the call, so the first request is task 1 and the
            // handler always receives the current counter value.
            securityKey.OnFidoRequestReceived(packet, ++s_instance._taskID);
        }


        public static void ResponseReady(object sender, CtapHid response, UInt16 taskID)
        {
            // Drop old unpublished responses, in release we want debug messages to indicate that a response was dropped.
            if (taskID != s_instance._taskID)
            {
                // Any response whose id is not the latest issued is discarded, so a slow response
                // is dropped once a newer request has arrived.
                Log.Warn($"[Proxy.ResponseReady] Dropping late response #{taskID}");
                return;
            }

            // Check if someone subscribed before  raising event
            s_instance.ResponseReadyEventHandler?.Invoke(sender, new ResponseReadyForDriverEventArgs(response));
        }


        /// <summary>
        /// Entry point for the proxy; it goes through the private event, which the constructor
        /// wires to OnPacketReceived.
        /// </summary>
        public static void RequestReceived(object sender, RequestReceivedFromDriverEventArgs request)
        {
            s_instance.RequestReceivedEventHandler?.Invoke(sender, request);
        }

    }
}
