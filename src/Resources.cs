/*
 * Tracks managed resource processes by PID text in three maps that the synchronized members update
 * together. One holds the Resource objects, one the time each PID last reported, and one the PIDs
 * running each resource type. ResourceWorker feeds status messages into update, while the
 * heartbeat and hung checks return PIDs for the caller and remove nothing. A point budget, set
 * from the configuration and adjusted by cost, sits beside the maps. The synchronized members lock
 * this instance, so they do not interleave.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

using Bravilio.ixreRio;
using Bravilio.ixreRio.Admin.Message;

using log4net;

namespace Bravilio.ixreRio.SystemAgent {
    /// <summary>
    /// A periodically updated set of statistics about
    /// resources managed by this system agent.
    /// </summary>
    public class Resources {

        private static readonly ILog logger = LogManager.GetLogger(typeof(Resources));

 
        private Dictionary<string, Resource> resources = new Dictionary<string, Resource>();

        /// <summary>
        /// This holds the local time of the last add or update for each PID, which checkHeartbeats
        /// compares with now.
        /// </summary>
        private Dictionary<String, DateTime> heartbeats = new Dictionary<string, DateTime>();

        /// <summary>
        /// Configured types start with an empty list, and a list can become empty again after
        /// removals while its key stays.
        /// </summary>
        private Dictionary<String, List<String>> runningResourceNames = new Dictionary<String, List<String>>();

        private int availableResources;

        public List<Resource> ResourceList {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get {
                return new List<Resource>(this.resources.Values);
            }
        }

        public List<String> Processes {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get {
                return new List<String>(this.resources.Keys);
            }
        }

        public List<String> RunningResourceNames {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get {

                List<String> returnResourceNames = new List<String>();

                
                // Types with no running PID are left out, so an idle configured type appears only
                // in AllResourceNames.
                foreach (String resourceName in this.runningResourceNames.Keys) {
                    List<String> idList = runningResourceNames[resourceName];
                    if (idList.Count > 0) {
                        returnResourceNames.Add(resourceName);
                    }
                }
                return returnResourceNames;
            }
        }

        public List<String> AllResourceNames {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get {
                return new List<String>(this.runningResourceNames.Keys);
            }
        }

        /// <summary>
        /// Not synchronized; the increment and decrement below are, so concurrent changes through
        /// them do not lose an update.
        /// </summary>
        public int AvailableResources {
            get {
                return this.availableResources;
            }

            set {
                this.availableResources = value;
            }
        }

 


        [MethodImpl(MethodImplOptions.Synchronized)]
        public void add(Resource resource) {

            if (resource != null) {
                // A PID that is already present makes this throw ArgumentException before any map
                // changes.
                this.resources.Add(resource.PID.ToString(), resource);

                List<String> tempList;
                if (this.runningResourceNames.ContainsKey(resource.ResourceType)) {
                    this.runningResourceNames[resource.ResourceType].Add(resource.PID.ToString());
                }
                else {
                    tempList = new List<string>();
                    tempList.Add(resource.PID.ToString());
                    this.runningResourceNames.Add(resource.ResourceType, tempList);
                }

                this.heartbeats.Add(resource.PID.ToString(), DateTime.Now);
             
            }


         }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void remove(int pid) {

            // An unknown PID changes nothing. The PID leaves its type's list, but the type key
            // stays even when the list is empty, unlike Services.remove.
            if (this.resources.ContainsKey(pid.ToString())) {

                String resourceType = this.resources[pid.ToString()].ResourceType;

                if (this.runningResourceNames.ContainsKey(resourceType) && this.runningResourceNames[resourceType].Contains(pid.ToString())) {
                    this.runningResourceNames[resourceType].Remove(pid.ToString());
                }
                this.resources.Remove(pid.ToString());
            }


            if (this.heartbeats.ContainsKey(pid.ToString())) {
                this.heartbeats.Remove(pid.ToString());
            }


        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void update(ResourceStatusMessage status) {
            // The status names its process by PID text, and a status from a PID that was never
            // added is ignored.
            String pid = status.ResourceStatus.process;

            if (this.resources.ContainsKey(pid)) {
                Resource resource;
                this.resources.TryGetValue(pid, out resource);


                resource.Status = status.ResourceStatus;
                // Each report replaces the interval that checkHeartbeats uses, built from the
                // hours, minutes and seconds sent.
                resource.Heartbeat = new TimeSpan(status.Heartbeat.hours, status.Heartbeat.minutes, status.Heartbeat.seconds);

                if (this.heartbeats.ContainsKey(pid)) {
                    this.heartbeats.Remove(pid);
                }
                this.heartbeats.Add(pid, DateTime.Now);
            }

        }


        [MethodImpl(MethodImplOptions.Synchronized)]
        public List<String> checkHeartbeats() {

            DateTime now = System.DateTime.Now;
            List<String> pids = new List<String>();

            // A PID is flagged when the time since its last report exceeds twice its interval.
            // With a 30 s interval, a report 61 s ago is flagged because 60 s < 61 s, while one 59
            // s ago is not. A PID with no recorded time is measured from DateTime.MinValue.
            foreach (String pid in this.resources.Keys) {
                DateTime timestamp;
                this.heartbeats.TryGetValue(pid, out timestamp);
            
                Resource resource;
                this.resources.TryGetValue(pid, out resource);

                TimeSpan twiceHeartbeat = resource.Heartbeat.Add(resource.Heartbeat);
                // Until its first status, a resource has the interval it was given when it was
                // started or adopted; a reported interval of zero flags it at the next check.
                if ( twiceHeartbeat < (now - timestamp)) {
                    pids.Add(pid);
                    // The resource is kept with its status marked not running, so later checks
                    // return it again until it reports or is removed.
                    if (resource.Status != null) {
                        resource.Status.HealthCode = HealthCode.RESOURCE_NOT_RUNNING;
                    }     
                }
            }
            return pids;
        }


        [MethodImpl(MethodImplOptions.Synchronized)]
        public List<String> checkHungResources() {

            List<String> pids = new List<String>();

            foreach (String pid in this.resources.Keys) {

                Resource resource;
                this.resources.TryGetValue(pid, out resource);

               // Only the last reported HealthCode counts, and a resource with no status yet is
               // never returned.
               if (resource.Status != null && HealthCode.RESOURCE_ABNORMAL == resource.Status.HealthCode) {
                    pids.Add(pid);
                }
            }
            return pids;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void initialResources(Configuration config) {

            // This replaces the budget rather than adding to it, and existing type lists are left
            // unchanged.
            this.availableResources = config.resourcePoints;

            ResourceConfig[] resourceConfigs = config.resources;

            if ((resourceConfigs != null) && (0 < resourceConfigs.Length)) {

                for (int i = 0; i < resourceConfigs.Length; i++) {
                
                    String resourceName = resourceConfigs[i].ResourceType;
                    if (resourceName != null) {
                        if (!this.runningResourceNames.ContainsKey(resourceName)) {
                            this.runningResourceNames.Add(resourceName, new List<String>());
                        }
                     }
                    else {
                        logger.Warn("Configuration File needs attention, invalid resource specificaiton.");
                    }
                }
            } 
        }


        [MethodImpl(MethodImplOptions.Synchronized)]
        public int getResourceCount(String resourceType) {
            // A type that was neither configured nor added throws KeyNotFoundException, and a
            // configured type with no process gives 0.
            return this.runningResourceNames[resourceType].Count;
        }


        [MethodImpl(MethodImplOptions.Synchronized)]
        public void availableResourcesIncrement(int resourceCost) {        
            // Costs are applied as given, with no range check.
            this.availableResources+= resourceCost;
        }


        [MethodImpl(MethodImplOptions.Synchronized)]
        public void availableResourcesDecrement(int resourceCost) {
            this.availableResources -= resourceCost;
        }

    }
}
