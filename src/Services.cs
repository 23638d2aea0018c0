/*
 * Tracks service processes the way Resources tracks resources. It keys them by PID text, keeps a
 * last-report time per PID and maps each service type to its PIDs, changing these only inside
 * members that lock this instance. ResourceWorker passes status messages to update, and
 * checkHeartbeats and checkHungServices return PIDs for the caller to handle. Unlike Resources, a
 * type's key is dropped when its last PID is removed, and single services can be fetched with get.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

using Bravilio.ixreRio.Admin.Message;

using log4net;

namespace Bravilio.ixreRio.SystemAgent {
    /// <summary>
    /// A collection of services that are running on this system.
    /// </summary>
    public class Services {

        private Dictionary<String, Service> services = new Dictionary<string, Service>();

        /// <summary>
        /// Configured service types start here with an empty PID list.
        /// </summary>
        private Dictionary<String, List<String>> serviceNames = new Dictionary<string, List<string>>();

        /// <summary>
        /// This holds the local time of the last add or status update for each PID.
        /// </summary>
        private Dictionary<String, DateTime> heartbeats = new Dictionary<string, DateTime>();

        private static readonly ILog logger = LogManager.GetLogger(typeof(Resources));

        public List<Service> ServiceList {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get {
                return new List<Service>(this.services.Values);
            }
        }

        public List<String> Processes {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get {
                return new List<String>(this.services.Keys);
            }
        }

        /// <summary>
        /// This includes configured types with no running service, and it loses a type once remove
        /// takes out its only PID.
        /// </summary>
        public List<String> ServiceNames {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get {
                return new List<String>(this.serviceNames.Keys);
            }
        }

        public Dictionary<String, List<String>> ServiceLists {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get {
                // A copy of the map and of its PID lists is returned, taken under this object's
                // lock, so callers can read it while services are added or removed.
                return this.serviceNames.ToDictionary(entry => entry.Key, entry => new List<String>(entry.Value));
            }
        }



        [MethodImpl(MethodImplOptions.Synchronized)]
        public void add(Service service) {

            if (service != null) {
                // A PID that is already present throws ArgumentException here, before either other
                // map is touched.
                this.services.Add(service.PID.ToString(), service);

                if (this.serviceNames.ContainsKey(service.ServiceType)) {
                    // The check keeps a PID from being listed twice under one type.
                    if (!this.serviceNames[service.ServiceType].Contains(service.PID.ToString())) {
                        this.serviceNames[service.ServiceType].Add(service.PID.ToString());
                    }
                }
                else {
                    List<String> tempList;
                    tempList = new List<string>();
                    tempList.Add(service.PID.ToString());
                    this.serviceNames.Add(service.ServiceType, tempList);
                }

                this.heartbeats.Add(service.PID.ToString(), DateTime.Now);
            }


        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void remove(int pid) {

            if (this.services.ContainsKey(pid.ToString())) {

                String serviceType = this.services[pid.ToString()].ServiceType;

                if (this.serviceNames.ContainsKey(serviceType)) {
                    // A type whose list holds a single entry loses its whole key, even if it came
                    // from the configuration. For example, with [4711], removing 4711 drops the
                    // type, while with two PIDs only this one goes.
                    if (this.serviceNames[serviceType].Count == 1) {
                        this.serviceNames.Remove(serviceType);
                    }
                    else {
                        this.serviceNames[serviceType].Remove(pid.ToString());
                    }
                }

                this.services.Remove(pid.ToString());
            }


            if (this.heartbeats.ContainsKey(pid.ToString())) {
                this.heartbeats.Remove(pid.ToString());
            }


        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void update(ServiceStatusMessage status) {
            // Only a PID added earlier is updated, and others are ignored. The reported hours,
            // minutes and seconds become the interval for checkHeartbeats.
            String pid = status.ServiceStatus.process;

            if (this.services.ContainsKey(pid)) {
                Service service;
                this.services.TryGetValue(pid, out service);


                service.Status = status.ServiceStatus;
                service.Heartbeat = new TimeSpan(status.Heartbeat.hours, status.Heartbeat.minutes, status.Heartbeat.seconds);

                if (this.heartbeats.ContainsKey(pid)) {
                    this.heartbeats.Remove(pid);
                }
                this.heartbeats.Add(pid, DateTime.Now);
            }

        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public Service get(String pid) {
            // The result stays null when the PID is unknown.
            Service service = null;

            if (this.services.ContainsKey(pid)) {
                service = this.services[pid];
            }

            return service;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public List<String> checkHeartbeats() {

            DateTime now = System.DateTime.Now;
            List<String> pids = new List<String>();

            // A PID is flagged once the time since its last report exceeds twice its interval. For
            // example, a 20 s interval against a 41 s gap is flagged, and a zero interval is
            // flagged at the next check after any gap.
            foreach (String pid in this.services.Keys) {
                DateTime timestamp;
                this.heartbeats.TryGetValue(pid, out timestamp);

                Service service;
                this.services.TryGetValue(pid, out service);

                TimeSpan twiceHeartbeat = service.Heartbeat.Add(service.Heartbeat);
                if (twiceHeartbeat < (now - timestamp)) {
                    pids.Add(pid);
                    if (service.Status != null) {
                        // The service stays in the maps, marked not running, so later checks list
                        // it again until it reports or is removed.
                        service.Status.HealthCode = HealthCode.RESOURCE_NOT_RUNNING;
                    }
                }

            }
            return pids;
        }



        [MethodImpl(MethodImplOptions.Synchronized)]
        public List<String> checkHungServices() {

             List<String> pids = new List<String>();

            foreach (String pid in this.services.Keys) {

                Service service;
                this.services.TryGetValue(pid, out service);

                // Services with no status yet are skipped, and only a last report of
                // RESOURCE_ABNORMAL lists a PID.
                if (service.Status != null && HealthCode.RESOURCE_ABNORMAL == service.Status.HealthCode) {
                    pids.Add(pid);
                }
            }
            return pids;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void initialServices(Configuration config) {

 
            ServiceConfig[] serviceConfigs = config.services;

            // Each configured type gets an empty list, so it shows in ServiceNames before any
            // service starts. Repeated types are added once, and null types are logged.
            if ((serviceConfigs != null) && (0 < serviceConfigs.Length)) {

                for (int i = 0; i < serviceConfigs.Length; i++) {

                    String serviceName = serviceConfigs[i].ServiceType;
                    if (serviceName != null) {
                        if (!this.serviceNames.ContainsKey(serviceName)) {
                            this.serviceNames.Add(serviceName, new List<String>());
                        }
                    }
                    else {
                        logger.Warn("Configuration File needs attention, invalid service specificaiton.");
                    }
                }
            }
        }

 

    }
}
