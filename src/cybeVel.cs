using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using log4net;
using Bravilio.ixreRio.ESBCommon;


namespace Bravilio.ixreRio.SystemAgent
{
    public class cybeVel
    {
        /*
         * construct cybeVel object by setting default values, reading and setting configs and defining start limits
         */
        public cybeVel(string configFile)
        {

            // Order matters here. The configuration must be loaded before the pools are set up.
            // The ResourceWorker must be running before findRunning* asks it for pipe types.
            // Adopted processes must be registered before the ensure* calls, so they count toward
            // start and the budget. startupCompleted is set last, so the ensure* calls below only
            // fill the pools and skip heartbeat and hung checks.
            ConfigurationUtility cu = new ConfigurationUtility();
            configuration = cu.decodeFile(configFile);
            logger.Info(ESBCommonUtility.generateConfigurationLog("ixreRio Agent", SERVICE_VERSION, this.configuration.brokerAddress, this.configuration.brokerPort));

            // Configure and start the resources
            this.resources.initialResources(configuration);

            // Configure and start the service adapters
            this.services.initialServices(configuration);
            // The identifier has the form component:version:machine:pid; createIdentifier appends
            // the current PID.
            string baseID = string.Format("{0}:{1}:{2}", GlobalNames.COMPONENT_NAME_RESOURCE_AGENT, SERVICE_VERSION, Environment.MachineName);
            componentIdentifier = createIdentifier(baseID);

            // Must run before the ResourceWorker is created, which receives the count.
            computePipeListenerCount();

            // Create the ResourceWorker

            resourceWorker = new ResourceWorker(componentIdentifier, BASE_PIPE_NAME + Process.GetCurrentProcess().Id, this.resources, this.services, pipeListenerCount);
            resourceWorker.startup();

            // Check to see if there are any existing services or source trees are running
            findRunningServices();
            findRunningResources();

            // Check to see if there is work to be done and doing work
            ensureServiceAvailability();
            ensureResourceCapacity();

            // Create the AdminWorker

            adminWorker = new AdminWorker(componentIdentifier, configuration, this.resources, this.services, this);
            adminWorker.startup();

            startupCompleted = true;

        }

        /*
         * This function is used to add an additional resource to the "pool" at runtime.
         */
        public bool addResource(string type)
        {
            // Add to the configuration
            foreach (ResourceConfig resource in configuration.resources)
            {
                // Every config entry of this type gets start raised by 1, so later fill passes
                // keep the extra instance. The start itself is still subject to the capacity
                // budget.
                if (resource.ResourceType.Equals(type))
                {
                    resource.start = resource.start + 1;
                }
            }

            return startResource(type);
        }

        /*
         * This function is used to add an additional service to the "pool" at runtime.
         */
        public bool addService(string type)
        {
            // Add to the configuration
            foreach (ServiceConfig service in configuration.services)
            {
                if (service.ServiceType.Equals(type))
                {
                    service.start = service.start + 1;
                }
            }

            return startService(type);
        }

        /*
         * This function is used to forcefully remove a resource from the resource pool at runtime.
         */
        public bool removeResource(int index)
        {
            List<Resource> resourceList = resources.ResourceList;
            // An index past the end is treated as already removed and returns true.
            if (resourceList.Count <= index)
            {
                return true;
            }
            Resource resource = resourceList.ElementAt(index);
            foreach (ResourceConfig config in configuration.resources)
            {
                if (config.ResourceType.Equals(resource.ResourceType))
                {
                    // Lower the configured start, never below 0, so fillResourceCapacity does not
                    // spawn a replacement.
                    config.start = config.start - 1;
                    if(0 > config.start)
                    {
                        config.start = 0;
                    }
                }
            }

            return stopResource(resource);
        }

        /*
         * This function is used to forcefully remove a service from the service pool at runtime.
         */
        public bool removeService(int index)
        {
            List<Service> serviceList = services.ServiceList;
            if (serviceList.Count <= index)
            {
                return true;
            }
            Service service = serviceList.ElementAt(index);
            foreach (ServiceConfig config in configuration.services)
            {
                if (config.ServiceType.Equals(service.ServiceType))
                {
                    // Lower the configured start, never below 0, so enableMissingServices does not
                    // start a replacement.
                    config.start = Math.Max(0, config.start - 1);
                }
            }

            return stopService(service);
        }

        /*
         * This function is used to find the index and type of a resource by its process ID.
         */
        public int findResourceIndex(int pid, out string resourceType)
        {
            int index = -1;
            resourceType = string.Empty;
            try
            {
                // Returns -1 with an empty type when no resource has this PID.
                index = resources.ResourceList.FindIndex(a => a.PID == pid);
                if (-1 != index)
                {
                    resourceType = resources.ResourceList[index].ResourceType;
                }
            }
            catch (Exception)
            {
                logger.Warn("Current resource does not exist");
            }
            return index;
        }

        /*
         * This function is used to find the index and type of a service by its process ID.
         */
        public int findServiceIndex(int pid, out string serviceType)
        {
            int index = -1;
            serviceType = string.Empty;
            try
            {
                index = services.ServiceList.FindIndex(a => a.PID == pid);
                if (-1 != index)
                {
                    serviceType = services.ServiceList[index].ServiceType;
                }
            }
            catch (Exception)
            {
                logger.Warn("Current service does not exist");
            }
            return index;
        }

        /*
         * This function will shutdown the ixreRio Agent.  This function should not be called unless the system is being shutdown.
         */
        public void shutdownAgent()
        {
            // Exited handlers are detached first, so children that exit during shutdown do not
            // trigger cleanup or termination events.
            List<Resource> resList = resources.ResourceList;
            foreach (Resource resource in resList)
            {
                resource.ResourceProcess.Exited -= ProcessDone;
            }
            List<Service> servList = services.ServiceList;
            foreach (Service service in servList)
            {
                service.ServiceProcess.Exited -= ProcessDone;
            }

            if (null != adminWorker)
            {
                adminWorker.shutdown();
            }
            if (null != resourceWorker)
            {
                resourceWorker.shutdown();
            }

        }

        /*
         * This Event is used to process an Exited event from a child process.  
         * It will attempt to resolve the PID to either a service or a resource.
         * It will then clean the listing of that PID from the resouce or service lists
         * Temporary directories used by that PID will be cleaned up.
         */
        public void ProcessDone(object s, EventArgs e)
        {
            Process pr = (Process)s;
            string id = pr.Id.ToString();
            // The pools key their processes by PID as a string. An exit from a PID in neither pool
            // is ignored.
            if (resources.Processes.Contains(id))
            {
                // handle a resource
                ResourceDone(pr);
            }
            else if (services.Processes.Contains(id))
            {
                // handle a service
                ServiceDone(pr);
            }

        }

        /*
         * This function is used to check the heart beats and return a list of components that have gone silent, and restart the components
         */
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void ensureServiceAvailability()
        {
            // MethodImpl Synchronized locks on this instance, so service and resource checks never
            // overlap. Heartbeat and hung checks run only after startup. Refilling always runs.
            if (startupCompleted)
            {
                List<string> heartbeatList = services.checkHeartbeats();
                List<string> hungList = services.checkHungServices();
                handleDeadServiceList(heartbeatList);
                handleHungServiceList(hungList);
            }

            enableMissingServices();
        }

        /*
         * This function is used to ensure that the resources continue to aggressively fill its capacity based on the system configuration.
         */
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void ensureResourceCapacity()
        {

            // Get the heartbeat list
            if (startupCompleted)
            {
                List<string> heartbeatList = resources.checkHeartbeats();
                List<string> hungList = resources.checkHungResources();
                // Silent resources are handled first, then hung ones. Both handlers re-check a PID
                // before stopping it.
                handleDeadResourceList(heartbeatList);
                handleHungResourceList(hungList);
            }

            // Aggressively fill up the Max count
            fillResourceCapacity();

        }

        #region internal method functions

        /*
         * This Event is used to process an Exited event from a resource.
         * 
         * It will then clean the listing of that PID from the resouce or service lists
         * Temporary directories used by that PID will be cleaned up.
         */
        void ResourceDone(Process p)
        {
            try
            {
                List<Resource> resourceList = resources.ResourceList;
                for (var i = 0; i < resourceList.Count; i++)
                {
                    Resource resource = resourceList.ElementAt(i);
                    // Only running entries are handled. A deliberate stop has already cleared
                    // IsRunning, so only unexpected exits reach the cleanup and the event.
                    if (resource.PID == p.Id && resource.IsRunning)
                    {
                        cleanUpDirectories(resource.PID);
                        resources.remove(resource.PID);
                        ResourceConfig[] cfgs = configuration.resources;
                        ResourceConfig cfg = null;
                        foreach (ResourceConfig item in cfgs)
                        {
                            if (item.ResourceType.Equals(resource.ResourceType))
                            {
                                cfg = item;
                            }
                        }
                        // Return this type's cost to the budget, capped at the configured
                        // resourcePoints, so the next fill pass can respawn it.
                        resources.availableResourcesIncrement(cfg.resourceCost);
                        if (resources.AvailableResources > configuration.resourcePoints)
                        {
                            resources.AvailableResources = configuration.resourcePoints;
                        }
                        if (null != ResourceTerminatedHandlers)
                        {
                            // The event carries the list index i. The message reports it as bay
                            // i+1, counting from 1.
                            ResourceTerminatedHandlers(this, new ResourceTerminationEventArgs(i, DateTime.Now + ": the Resource (" + resource.ProcessName + "), process ID " + resource.PID + " in bay " + (i + 1) + " has unexpectedly stopped."));
                        }
                    }
                }
            }
            catch (Exception ee)
            {
                logger.Warn("Exception handling resource that has unexpectedly terminated.", ee);
            }
        }

        /*
         * This Event is used to process an Exited event from a service.
         * 
         * It will then clean the listing of that PID from the resouce or service lists
         * Temporary directories used by that PID will be cleaned up.
         */
        void ServiceDone(Process p)
        {
            try
            {
                List<Service> serviceList = services.ServiceList;
                for (var i = 0; i < serviceList.Count; i++)
                {
                    Service service = serviceList.ElementAt(i);
                    if (service.PID == p.Id && service.IsRunning)
                    {
                        cleanUpDirectories(service.PID);
                        services.remove(service.PID);
                        if (null != ServiceTerminatedHandlers)
                        {
                            ServiceTerminatedHandlers(this, new ResourceTerminationEventArgs(i, DateTime.Now + ": the Service (" + service.ProcessName + "), process ID " + service.PID + " in bay " + (i + 1) + " has unexpectedly stopped."));
                        }
                    }
                }
            }
            catch (Exception ee)
            {
                logger.Warn("Exception handling service that has unexpectedly terminated.", ee);
            }
        }

        /*
         * This function will stop a resource and cleanout everything associated with the resource.
         */
        bool stopResource(Resource resource)
        {
            bool rc = false;

            try
            {
                // Mark the resource as not running and unhook Exited before killing it.
                // ResourceDone acts only on running entries, so the kill does not also raise
                // ResourceTerminated or return the cost a second time.
                resource.IsRunning = false;
                resource.ResourceProcess.Exited -= ProcessDone;
                int PID = resource.PID;
                int resourcePID = 0;
                // The resource may report a separate worker PID in its status. That tree is killed
                // first, and its result does not affect rc.
                if (resource.Status != null && !string.IsNullOrEmpty(resource.Status.resourcePID))
                {
                    resourcePID = int.Parse(resource.Status.resourcePID);
                    killAllRelatedProcesses(resourcePID);
                }

                // Cleanup, list removal and the return of the budget happen only if the whole tree
                // is confirmed gone. Otherwise the entry stays listed, with IsRunning false, and
                // the method returns false.
                if (killAllRelatedProcesses(PID))
                {
                    cleanUpDirectories(PID);
                    resources.remove(PID);
                    ResourceConfig[] cfgs = configuration.resources;
                    ResourceConfig cfg = null;
                    foreach (ResourceConfig item in cfgs)
                    {
                        if (item.ResourceType.Equals(resource.ResourceType))
                        {
                            cfg = item;
                        }
                    }
                    // The resource's cost goes back to the budget, capped at resourcePoints. For
                    // example, with 10 points, 8 available and a cost of 4, the result is 12,
                    // which is held to 10.
                    resources.availableResourcesIncrement(cfg.resourceCost);
                    if (resources.AvailableResources > configuration.resourcePoints)
                    {
                        resources.AvailableResources = configuration.resourcePoints;
                    }
                    rc = true;
                }
            }
            catch (Exception ee)
            {
                logger.Warn("Exception handling resource that has unexpectedly terminated.", ee);
            }

            return rc;
        }

        /*
         * This function will stop(kill) a service and cleanout everything associated with the service.
         */
        bool stopService(Service service)
        {
            bool rc = false;

            // Same order as stopResource: mark not running and unhook Exited before the kill, so
            // ServiceDone ignores this exit.
            service.IsRunning = false;
            service.ServiceProcess.Exited -= ProcessDone;

            int PID = service.PID;

            if (killAllRelatedProcesses(PID))
            {
                cleanUpDirectories(PID);
                services.remove(PID);
                rc = true;
            }

            return rc;
        }

        /*
         * This function will clean up the temporary directories associated with a resource
         */
        void cleanUpDirectories(int pid)
        {
            try
            {
                // Deletes %TEMP%\<pid>, for example %TEMP%\4312. It makes up to 10 attempts,
                // pausing 100 ms after each Delete, because files may still be held briefly by a
                // process that has just died. Failures are only logged.
                int retries = 10;
                int retry = 0;
                string path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), pid.ToString());
                while (Directory.Exists(path) && retry < retries)
                {
                    try
                    {
                        Directory.Delete(path, true);
                    }
                    catch (Exception ee)
                    {
                        logger.Warn("Failed to delete temp directory: ", ee);
                    }
                    Thread.Sleep(100);
                    ++retry;
                }
            }
            catch (Exception e)
            {
                logger.Warn("Failed to delete temp directory: ", e);
            }
        }

        /*
         * This function will perform a recursive search for all of the descendants of
         * the current process.
         */
        void FindAllChildrenProcess(int pid, List<int> lstOfProcessID)
        {
            if (lstOfProcessID == null)
            {
                lstOfProcessID = new List<int>();
            }
            // WMI query for the direct children of pid. Each result is then walked recursively.
            using (var searcher = new ManagementObjectSearcher("Select * From Win32_Process Where ParentProcessID=" + pid))
            using (ManagementObjectCollection moc = searcher.Get())
                foreach (ManagementObject mo in moc)
                {
                    // This is the child's own ProcessID. It is recursed into so grandchildren are
                    // collected too. The Contains check stops a PID that is already listed from
                    // being walked again.
                    var childID = Convert.ToInt32(mo["ProcessID"]);
                    if (!lstOfProcessID.Contains(childID))
                    {
                        lstOfProcessID.Add(childID);
                        FindAllChildrenProcess(childID, lstOfProcessID);
                    }
                }
        }

        /*
         * This function will execute the process id cleanup method
         */
        bool killAllRelatedProcesses(int parentPID)
        {
            List<int> lstOfProcessID = new List<int>();
            lstOfProcessID.Add(parentPID);
            FindAllChildrenProcess(parentPID, lstOfProcessID);

            // The list starts with the parent and then all of its descendants, gathered before
            // anything is killed, because a child whose parent has already exited can no longer be
            // found by its parent ID. Each PID that dies is removed and i is stepped back so the
            // next entry is not skipped. The method returns true only when every PID in the tree
            // is gone.
            for (var i = 0; i < lstOfProcessID.Count; i++)
            {
                int count = 0;
                bool killed = false;
                int processID = lstOfProcessID[i];

                // Try a safe shutdown
                while (false == killed && 5 > count)
                {
                    killed = killProcess(processID);
                    ++count;

                    if (!killed)
                    {
                        Thread.Sleep(300);
                    }
                }

                if (killed)
                {
                    lstOfProcessID.Remove(processID);
                    --i;
                    continue;
                }

                // Try a brute force shutdown
                count = 0;
                while (false == killed && 5 > count)
                {
                    killed = forceKillProcess(processID);
                    ++count;

                    if (!killed)
                    {
                        Thread.Sleep(300);
                    }
                }

                if (killed)
                {
                    lstOfProcessID.Remove(processID);
                    --i;
                    continue;
                }
            }

            // check nothing left children of parentPID
            if (0 == lstOfProcessID.Count)
            {
                // all killed
                return true;
            }
            return false;
        }

        /*
        * This fuction will stop a resource or service process
        */
        bool forceKillProcess(int pid)
        {
            // quit process with kill
            Process p = null;
            try
            {
                // taskkill /T /F ends the whole tree under this PID. Its own failure is ignored,
                // because success is judged only by whether the PID can still be looked up.
                Process.Start("taskkill", "/T /F /PID " + pid).Dispose();
            }
            catch (Exception ee)
            {
            }

            try
            {
                // GetProcessById throws once no process has this ID, so that exception is the
                // success signal.
                p = Process.GetProcessById(pid);
            }
            catch (Exception ex)
            {
                // ex == noSuchProcessException : Process has died.
                return true;
            }
            // was not killed
            p.Dispose();
            return false;
        }

        /*
        * This fuction will stop a resource or service process
        */
        bool killProcess(int pid)
        {
            bool rc;
            try
            {
                // Any exception in this block, including the lookup failing because the process is
                // gone, is read as "killed". Reaching the last lookup without an exception means
                // the process still exists, and the result is false.
                Process p = Process.GetProcessById(pid);
                // Try a graceful close first, then after 300 ms lower the priority and Kill only
                // if the process has not exited.
                p.CloseMainWindow();
                p.Close();
                Thread.Sleep(300);
                p = Process.GetProcessById(pid);
                if (!p.HasExited)
                {
                    p.PriorityBoostEnabled = false;
                    p.PriorityClass = ProcessPriorityClass.BelowNormal;
                    p.Kill();
                    Thread.Sleep(300);
                }
                // This final lookup only decides the result: it throws if the process is gone,
                // which returns true.
                p = Process.GetProcessById(pid);
                rc = false;
            }
            catch (Exception e)
            {
                rc = true;
            }
            return rc;
        }

        /*
         * This function will compute the number of inbound listeners our agent can have based on
         * the configuration.
         * 
         * We are interested to *know* how many threads of execution we can spawn to handle incoming
         * requests.  We need to know this so that we don't have all our threads backed up.
         * 
         */
        void computePipeListenerCount()
        {
            // The count is 1 for the agent, plus the start count of each resource type, plus 1 per
            // service type, whatever that type's start is. For example, resources with start 2 and
            // 3 and two service types give 1+5+2 = 8.
            int rc = 1; // base count for the Agent Listener
            if (null != configuration.resources && 0 < configuration.resources.Length)
            {
                foreach (ResourceConfig resourceConfig in configuration.resources)
                {
                    rc = rc + resourceConfig.start;
                }
            }
            // Now Process the services
            if(null != configuration.services && 0 <configuration.services.Length)
            {
                foreach (ServiceConfig serviceConfig in configuration.services)
                {
                    ++rc;
                }
            }
            pipeListenerCount = rc;
        }

        /*
         * The general idea behind this function is allow a service agent instance to 
         * identify if there is already a running service adapter that can service an inbound
         * request.
         * 
         * If the Service Agent is being "restarted" this enables the agent to identify
         * existing headless adapters and just attach to them, and bypass the spawning of
         * a new service.  This way the agent, or elements of the agent, can be restarted
         * without impacting the running services.
         */
        void findRunningServices()
        {
            ServiceConfig[] serviceConfig = configuration.services;

            if (null != serviceConfig && 0 < serviceConfig.Length)
            {
                // a mapper from our service name to a service config
                Dictionary<string, ServiceConfig> serviceMapper = new Dictionary<string, ServiceConfig>();

                // First ... we handle any Legacy Service Adapters that are running under
                // a process name other than ServiceAdapter
                foreach (ServiceConfig service in serviceConfig)
                {
                    // Dictionary.Add throws if two service configs share a ServiceType, which
                    // aborts the constructor.
                    serviceMapper.Add(service.ServiceType, service);

                    // This check ... is for it we recognize it as a plain service adapter
                    // we have already handled this.
                    if (!service.executable.StartsWith("ServiceAdapter"))
                    {
                        string procName = service.executable.Replace(".exe", "");
                        Process[] pList = Process.GetProcessesByName(procName);
                        if (null != pList && 0 < pList.Length)
                        {
                            // we found a running instance
                            Process instance = pList[0];

                            // We calculate what the listener name should be based
                            // on the process name and the process ID
                            string pipeName = "";
                            // The expected pipe name is ixreRio_<name>_<version><pid>, with no
                            // separator between version and PID. A name that already starts with
                            // ixreRio gives <name>_<pid> instead.
                            if (!procName.StartsWith("ixreRio"))
                            {
                                pipeName = "ixreRio_" + procName + "_" + SERVICE_VERSION + Convert.ToString(instance.Id);
                            }
                            else
                            {
                                pipeName = procName + "_" + Convert.ToString(instance.Id);
                            }
                            
                            // See if our ResourceWorker has received a message from this
                            // known pipe name
                            String targetResourceType = this.resourceWorker.retrieveResourceType(pipeName);

                            if (logger.IsDebugEnabled) logger.Debug("Found running service: " + procName + " of type: " + targetResourceType);

                            if (service.ServiceType.Equals(targetResourceType))
                            {
                                if (logger.IsDebugEnabled) logger.Debug("Registering running service: " + procName + " of type: " + targetResourceType);
                                // Register this sucker!
                                Service s = new Service();
                                s.ServiceType = service.ServiceType;
                                s.PID = instance.Id;
                                s.ProcessName = service.baseProcessName;
                                s.IsRunning = true;
                                // Adopted instances get the same 1-minute heartbeat interval as
                                // new ones, until their first status.
                                s.Heartbeat = new TimeSpan(0, 1, 0);
                                s.ServiceProcess = instance;
                                s.ServiceProcess.EnableRaisingEvents = true;
                                s.ServiceProcess.Exited += new System.EventHandler(this.ProcessDone);
                                this.services.add(s);
                            }
                        }
                    }
                }

                // Secondly ... we handle any ixreRio Service Adapters that are currently running
                Process[] processList = Process.GetProcessesByName("ServiceAdapter");
                foreach (Process pr in processList)
                {
                    // We calculate what the listener name should be based
                    // on the adapter name and the process ID
                    String pipeName = "ixreRio_ServiceAdapter_" + Convert.ToString(pr.Id);

                    // See if our ResourceWorker has received a message from this
                    // known pipe name
                    String targetResourceType = this.resourceWorker.retrieveResourceType(pipeName);

                    if (logger.IsDebugEnabled) logger.Debug("Found running service: ServiceAdapter of type: " + targetResourceType);

                    // Be polite, the created process may still be shutting down.
                    System.Threading.Thread.Sleep(300);

                    // Adapters whose reported type matches no configured service are left running
                    // but not adopted.
                    if (serviceMapper.ContainsKey(targetResourceType))
                    {
                        if (logger.IsDebugEnabled) logger.Debug("Registering running service: ServiceAdapter of type: " + targetResourceType);
                        ServiceConfig cfg;
                        serviceMapper.TryGetValue(targetResourceType, out cfg);
                        // Register this sucker!
                        Service s = new Service();
                        s.ServiceType = cfg.ServiceType;
                        s.PID = pr.Id;
                        s.ProcessName = cfg.baseProcessName;
                        s.IsRunning = true;
                        s.Heartbeat = new TimeSpan(0, 1, 0);
                        s.ServiceProcess = pr;
                        s.ServiceProcess.EnableRaisingEvents = true;
                        s.ServiceProcess.Exited += new System.EventHandler(this.ProcessDone);
                        this.services.add(s);
                    }
                }
            }
        }

        /*
         * This function will search for running resources on 
         * the machine.  This is to enable process persistence across the time
         * the Agent is restarted. 
         */
        void findRunningResources()
        {
            ResourceConfig[] resourceConfig = configuration.resources;
            if (null != resourceConfig && 0 < resourceConfig.Length)
            {
                // Map a config item to a running instance
                minimumResourceCost = resourceConfig[0].resourceCost;
                // a mapper from our resource name to a resource config
                Dictionary<string, ResourceConfig> resourceMapper = new Dictionary<string, ResourceConfig>();
                foreach (ResourceConfig resource in configuration.resources)
                {
                    // Find our minimum resource cost
                    if (resource.resourceCost < minimumResourceCost)
                    {
                        minimumResourceCost = resource.resourceCost;
                    }
                    resourceMapper.Add(resource.ResourceType, resource);
                }
                // ResourceAdapter pipes are expected as ixreRio_ResourceAdapter_<version><pid>.
                Process[] processList = Process.GetProcessesByName("ResourceAdapter");
                foreach (Process pr in processList)
                {
                    // Stop the threads from overlapping.
                    // This prevents issues with two agents running simultaneously from accidentally hosting a double
                    // resource in the same agent.
                    System.Threading.Thread.Sleep(300);

                    // We calculate what the listener name should be based
                    // on the adapter name, the platform version and the process ID
                    String pipeName = "ixreRio_ResourceAdapter_" + SERVICE_VERSION + Convert.ToString(pr.Id);

                    // See if our ResourceWorker has received a message from this
                    // known pipe name
                    String targetResourceType = this.resourceWorker.retrieveResourceType(pipeName);

                    if (logger.IsDebugEnabled) logger.Debug("Registering running resource: ResourceAdapter of type: " + targetResourceType);

                    if (resourceMapper.ContainsKey(targetResourceType))
                    {
                        if (logger.IsDebugEnabled) logger.Debug("Registering running resource: ResourceAdapter of type: " + targetResourceType);
                        ResourceConfig cfg;
                        resourceMapper.TryGetValue(targetResourceType, out cfg);
                        // Register this sucker!
                        Resource r = new Resource();
                        r.ResourceType = cfg.ResourceType;
                        r.PID = pr.Id;
                        r.ProcessName = targetResourceType;
                        r.IsRunning = true;
                        r.Heartbeat = new TimeSpan(0, 1, 0);
                        r.ResourceProcess = pr;
                        r.ResourceProcess.EnableRaisingEvents = true;
                        r.ResourceProcess.Exited += new System.EventHandler(this.ProcessDone);
                        this.resources.add(r);
                        // An adopted resource uses up its cost, just like a newly started one, so
                        // the budget reflects processes that were already running.
                        this.resources.availableResourcesDecrement(cfg.resourceCost);
                    }
                }
            }
        }

        /*
         * This function will execute the appropriate method to
         * fill the service "pool" based on the configuration file.
         */
        void enableMissingServices()
        {
            ServiceConfig[] serviceConfig = configuration.services;
            if (null != serviceConfig && 0 < serviceConfig.Length)
            {
                foreach (ServiceConfig service in serviceConfig)
                {
                    int count = 0;
                    if (services.ServiceLists.ContainsKey(service.ServiceType))
                    {
                        count = this.services.ServiceLists[service.ServiceType].Count;
                    }
                    if (logger.IsDebugEnabled) logger.Debug("The service type: " + service.ServiceType + " has " + count + " running instances of " + service.start + " configured instances");
                    // Keeps starting until the running count for this type reaches start, or a start
                    // fails; the next heartbeat tries again. The count is re-read from the pool
                    // after each attempt.
                    while (count < service.start)
                    {
                        logger.Warn("Starting services: " + service.ServiceType + " start: " + service.start + " count: " + count);
                        bool success = startService(service.ServiceType);
                        if (services.ServiceLists.ContainsKey(service.ServiceType))
                        {
                            count = this.services.ServiceLists[service.ServiceType].Count;
                        }
                        logger.Warn("After start success: " + success + " count: " + count);
                        if (!success)
                        {
                            break;
                        }
                    }
                }
            }
        }

        /*
         * This function will execute the appropriate method to
         * fill the resource "pool" based on the configuration file.
         */
        void fillResourceCapacity()
        {
            ResourceConfig[] resourceConfig = configuration.resources;
            if (null != resourceConfig && 0 < resourceConfig.Length)
            {
                foreach (ResourceConfig resource in resourceConfig)
                {
                    int count = resources.getResourceCount(resource.ResourceType);
                    // Stops when the budget can no longer cover this type's cost, the start count is
                    // reached, or a start fails; the next heartbeat tries again. For example, with 7
                    // available, a cost of 3 and a start of 4, two instances start and 1 point is
                    // left over. Types are filled in configuration order, so earlier types take the
                    // budget first.
                    while (resources.AvailableResources >= resource.resourceCost && count < resource.start)
                    {
                        logger.Warn("Starting resources: " + resource.ResourceType + " cost: " + resource.resourceCost + " start: " + resource.start);
                        logger.Warn("Initial available: " + resources.AvailableResources + " count: " + count);
                        bool success = startResource(resource.ResourceType);
                        count = resources.getResourceCount(resource.ResourceType);
                        logger.Warn("After start success: " + success + " available: " + resources.AvailableResources + " count: " + count);
                        if (!success)
                        {
                            break;
                        }
                    }
                }
            }
        }

        /*
         * This function will construct an identifier for the ixreRio component
         */
        private string createIdentifier(string baseID)
        {
            return string.Format("{0}:{1}", baseID, Process.GetCurrentProcess().Id);
        }

        /*
         * This function will identify and stop resources that gave gone silent.  This function will also refresh the listeners.
         */
        private void handleDeadResourceList(List<string> deadlist)
        {
            // Refresh all of the listeners
            resourceWorker.refreshListeners();
            if (null != deadlist && 0 < deadlist.Count)
            {
                foreach (string id in deadlist)
                {
                    // The concern here is that the resource might have responded right as we were going to stop it.
                    // As a messure to insure that we do not kill a properly operation resource, we will recall this
                    // resource type.  If it is not null, we just continue.
                    string resType = resourceWorker.retrieveResourceType("ixreRio_ResourceAdapter_" + SERVICE_VERSION + id);
                    // If the id came back, we are still in business, if it returned null the resource is truely dead and
                    // we need to clean house.
                    if (string.IsNullOrEmpty(resType))
                    {
                        // Find the resource
                        Resource aResource = null;
                        List<Resource> resLst = resources.ResourceList;
                        foreach (Resource res in resLst)
                        {
                            if (res.PID.ToString().Equals(id))
                            {
                                aResource = res;
                                break;
                            }
                        }
                        if (null != aResource)
                        {
                            // Now we bail out
                            stopResource(aResource);
                        }
                    }
                }
            }
        }

        /*
         * This function will identify and stop services that gave gone silent.  This function will also refresh the listeners.
         */
        private void handleDeadServiceList(List<string> deadlist)
        {
            // Refresh all of the listeners
            resourceWorker.refreshListeners();
            if (null != deadlist && 0 < deadlist.Count)
            {
                foreach (string id in deadlist)
                {
                    // The concern here is that the resource might have responded right as we 
                    // were going to stop it.
                    // As a messure to insure that we do not kill a properly operation
                    // resource, we will recall this resource type.  If it is not null, we just continue.
                    Service service = services.get(id);
                    string checkPipeName;
                    if (!service.ServiceProcess.ProcessName.StartsWith("ixreRio"))
                    {
                        checkPipeName = "ixreRio" + "_" + service.ServiceProcess.ProcessName + "_" + id;
                    }
                    else
                    {
                        checkPipeName = service.ServiceProcess.ProcessName + "_" + id;
                    }

                    string resType = resourceWorker.retrieveResourceType(checkPipeName);
                    // If the id came back, we are still in business, if it returned null the resource is truely dead and
                    // we need to clean house.
                    if (string.IsNullOrEmpty(resType))
                    {
                        // Now we bail out
                        stopService(service);
                    }
                }
            }
        }

        /*
         * This function will identify and stop resources that gave gone silent or hung.  
         * This function will also refresh the listeners.
         */
        private void handleHungResourceList(List<string> hungList)
        {
            // Refresh all of the listeners
            resourceWorker.refreshListeners();
            if (null != hungList && 0 < hungList.Count)
            {
                foreach (string id in hungList)
                {
                    // The concern here is that the resource might have responded right as we were going to stop it.
                    // As a messure to insure that we do not kill a properly operation resource, we will recall this
                    // resource type.  If it is not null, we just continue.
                    string resType = resourceWorker.retrieveResourceType("ixreRio_ResourceAdapter_" + SERVICE_VERSION + id);
                    // If the id came back, we are still in business, if it returned null the resource is truely dead and
                    // we need to clean house.
                    if (string.IsNullOrEmpty(resType))
                    {
                        // Find the resource
                        Resource aResource = null;
                        List<Resource> resLst = resources.ResourceList;
                        foreach (Resource res in resLst)
                        {
                            if (res.PID.ToString().Equals(id))
                            {
                                aResource = res;
                                break;
                            }
                        }
                        if (null != aResource)
                        {
                            // Now we bail out
                            stopResource(aResource);
                        }
                    }
                }
            }
        }

        /*
         * This function will identify and stop services that gave gone silent or hung.  
         * This function will also refresh the listeners.
         */
        private void handleHungServiceList(List<string> hungList)
        {
            // Refresh all of the listeners
            resourceWorker.refreshListeners();
            if (null != hungList && 0 < hungList.Count)
            {
                foreach (string id in hungList)
                {
                    // The concern here is that the resource might have responded right as we 
                    // were going to stop it.
                    // As a messure to insure that we do not kill a properly operation
                    // resource, we will recall this resource type.  If it is not null, we just continue.
                    Service service = services.get(id);
                    string checkPipeName;
                    if (!service.ServiceProcess.ProcessName.StartsWith("ixreRio"))
                    {
                        checkPipeName = "ixreRio" + "_" + service.ServiceProcess.ProcessName + "_" + id;
                    }
                    else
                    {
                        checkPipeName = service.ServiceProcess.ProcessName + "_" + id;
                    }
                    string resType = resourceWorker.retrieveResourceType(checkPipeName);

                    // If the id came back, we are still in business, if it returned null the resource is truely dead and
                    // we need to clean house.
                    if (string.IsNullOrEmpty(resType))
                    {
                        // Now we bail out
                        stopService(service);
                    }
                }
            }
        }

        /*
         * This function will attempt to start a service instance.  Potential util for starting/stopping
         * services while the agent is in operation.
         */
        bool startService(string type)
        {
            bool rc = false;
            try
            {
                // start new resource based on config
                ServiceConfig[] cfgs = configuration.services;
                ServiceConfig cfg = null;
                foreach (ServiceConfig item in cfgs)
                {
                    if (item.ServiceType.Equals(type))
                    {
                        cfg = item;
                    }
                }

                if (null != cfg)
                {
                    Service svc = new Service();

                    // create new process
                    ProcessStartInfo info = new ProcessStartInfo();
                    info.FileName = cfg.executable;
                    info.WorkingDirectory = cfg.workingDirectory;
                    // Arguments passed to the child, in order: base process name, config file,
                    // type, and this agent's PID.
                    info.Arguments = cfg.baseProcessName + " " + cfg.configurationFileName + " " + type + " " + Process.GetCurrentProcess().Id;
                    svc.ServiceProcess = Process.Start(info);
                    svc.ServiceProcess.EnableRaisingEvents = true;
                    svc.ServiceProcess.Exited += new System.EventHandler(this.ProcessDone);
                    svc.ServiceType = cfg.ServiceType;
                    svc.PID = svc.ServiceProcess.Id;
                    svc.ProcessName = cfg.baseProcessName;
                    svc.IsRunning = true;
                    // New instances get a 1-minute heartbeat interval.
                    svc.Heartbeat = new TimeSpan(0, 1, 0);
                    services.add(svc);
                    rc = true;
                    if (null != ServiceStartedHandlers)
                    {
                        ServiceStartedHandlers(this, new EventArgs());
                    }
                }
            }
            catch (Exception ee)
            {
                logger.Warn("Failure to access the process information for the resource.", ee);
            }
            return rc;
        }

        /*
         * This function will attempt to start a resource instance to the resource pool.  Util method for 
         * managing the count of instances while the agent is in operation.
         */
        bool startResource(string type)
        {
            bool rc = false;
            try
            {
                // start new resource based on config
                ResourceConfig[] cfgs = configuration.resources;
                ResourceConfig cfg = null;
                foreach (ResourceConfig item in cfgs)
                {
                    if (item.ResourceType.Equals(type))
                    {
                        cfg = item;
                    }
                }

                // A resource starts only if the budget covers its cost. The cost is deducted once
                // the process has started.
                if (null != cfg && resources.AvailableResources >= cfg.resourceCost)
                {
                    Resource r = new Resource();

                    // create new process
                    ProcessStartInfo info = new ProcessStartInfo();
                    info.FileName = cfg.executable;
                    info.WorkingDirectory = cfg.workingDirectory;
                    info.Arguments = cfg.baseProcessName + " " + cfg.configurationFileName + " " + type + " " + Process.GetCurrentProcess().Id;
                    r.ResourceProcess = Process.Start(info);
                    r.ResourceProcess.EnableRaisingEvents = true;
                    r.ResourceProcess.Exited += new System.EventHandler(this.ProcessDone);
                    r.ResourceType = cfg.ResourceType;
                    r.PID = r.ResourceProcess.Id;
                    r.ProcessName = cfg.baseProcessName;
                    r.IsRunning = true;
                    r.Heartbeat = new TimeSpan(0, 1, 0);
                    resources.add(r);
                    resources.availableResourcesDecrement(cfg.resourceCost);
                    rc = true;
                    if (null != ResourceStartedHandlers)
                    {
                        ResourceStartedHandlers(this, new EventArgs());
                    }
                }
            }
            catch (Exception ee)
            {
                logger.Warn("Failure to access the process information for the resource.", ee);
            }
            return rc;
        }
        #endregion

        #region private and protected properties and members

        /*
         * This string constant allows us to better polulate the log file with
         * information regarding this thread.
         */
        private static readonly ILog logger = LogManager.GetLogger(typeof(cybeVel));
        /// <summary>
        /// Version comes from this assembly's file version and is part of every pipe name built
        /// here.
        /// </summary>
        private static string SERVICE_VERSION = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
        private static string BASE_PIPE_NAME = "ixreRio_Agent_" + SERVICE_VERSION;

        /*
         * This string is a combination of the process name and the process ID of the
         * currently running process.
         */
        private string componentIdentifier;

        /*
         * This data structure is used to hold the information contained within the 
         * configuration file.
         */
        private Configuration configuration;

        /*
         * This data structure is used to hold information regarding the MINIMUM
         * number of seats that needs to be accessed for the service "pool".
         */
        private int minimumResourceCost;

        /*
         * This data structure is used to hold information about the Resources
         * in use, controlled and serviced by the cybeVel.  This gets
         * populated with the "startResource" method.
         */
        private Resources resources = new Resources();

        /*
         * This data structure is used to hold information about the Services
         * in use, controlled and serviced by the cybeVel.  This gets
         * populated with the "startService" method.
         */
        private Services services = new Services();

        /*
         * This data structure represents the type of ResourceWorker used to
         * "handle" incoming requests to the cybeVel.  This starts off as
         * null until it is populated by the constructor.  This is a worker
         * class that would abstract (away) the internal method code that
         * controls and manages [external] inbound requests when cybeVel
         * runs.
         */
        private ResourceWorker resourceWorker;

        /*
         * This data structure represents the type of AdminWorker used to
         * "handle" incoming requests to the cybeVel.  This allows the
         * cybeVel to configure, filter and publish messages to the 
         * ixreRio Administration and Error Notification Subsystem.  This 
         * should mean that the ResourceWorker does not have to worry about
         * publishing the information.
         */
        private AdminWorker adminWorker;

        /*
         * This boolean is set once the Agent has finished its startup process.
         * Until then, heartbeat and hung checks are skipped.
         */
        private bool startupCompleted;

        // Handlers for the Various Events
        private EventHandler<ResourceTerminationEventArgs> ResourceTerminatedHandlers;
        private EventHandler ResourceStartedHandlers;
        private EventHandler<ResourceTerminationEventArgs> ServiceTerminatedHandlers;
        private EventHandler ServiceStartedHandlers;
        /*
         * This variable is used to indicate the number of listeners we should apply to the
         * ResourceWorker pipe listener attribute.
         */
        private int pipeListenerCount = 1;

        #endregion

        #region GET/SET public accessible properties
        /*
         * This function is used to get the Resource "pool".
         */
        public Resources Resources
        {
            get
            {
                return resources;
            }
        }

        /*
         * This function is used to get the number [count] of resources that is 
         * still available in the "pool".
         */
        public int AvailableResources
        {
            get
            {
                return Resources.AvailableResources;
            }
        }

        /*
         * This function is used to get the minimumResourceCost [count] 
         * from the "pool".
         */
        public int MinimumResourceCost
        {
            get
            {
                return this.minimumResourceCost;
            }
        }

        /*
         * This function is used to get the resource type "list".
         */
        public string[] ResourceTypes
        {
            get
            {
                return this.resources.AllResourceNames.ToArray();
            }
        }

        /*
         * This function is used to get the Service "pool".
         */
        public Services Services
        {
            get
            {
                return this.services;
            }
        }

        /*
         * This function is used to get the service type "list".
         */
        public string[] ServiceTypes
        {
            get
            {
                ServiceConfig[] cfgs = this.configuration.services;
                List<string> nameList = new List<string>();

                foreach (ServiceConfig item in cfgs)
                {
                    nameList.Add(item.ServiceType);
                }
                return nameList.ToArray();
            }
        }

        #endregion

        #region public events accessor

        // ResourceTerminatedHandlers
        public event EventHandler<ResourceTerminationEventArgs> ResourceTerminated
        {
            add
            {
                // Lock-free add: retry the CompareExchange until no other thread has replaced the
                // delegate in between. The other accessors follow the same pattern.
                EventHandler<ResourceTerminationEventArgs> handler = ResourceTerminatedHandlers;
                EventHandler<ResourceTerminationEventArgs> newHandler;
                do
                {
                    newHandler = handler;
                    EventHandler<ResourceTerminationEventArgs> f = (EventHandler<ResourceTerminationEventArgs>)Delegate.Combine(newHandler, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref ResourceTerminatedHandlers, f, newHandler);
                }
                while ((object)handler != (object)newHandler);
            }
            remove
            {
                // The same CompareExchange retry, used to remove a handler.
                EventHandler<ResourceTerminationEventArgs> handler = ResourceTerminatedHandlers;
                EventHandler<ResourceTerminationEventArgs> newHandler;
                do
                {
                    newHandler = handler;
                    EventHandler<ResourceTerminationEventArgs> f = (EventHandler<ResourceTerminationEventArgs>)Delegate.Remove(newHandler, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref ResourceTerminatedHandlers, f, newHandler);
                }
                while ((object)handler != (object)newHandler);
            }
        }

        // ResourceStartedHandlers
        public event EventHandler ResourceStarted
        {
            add
            {
                EventHandler handler = ResourceStartedHandlers;
                EventHandler newHandler;
                do
                {
                    newHandler = handler;
                    EventHandler f = (EventHandler)Delegate.Combine(newHandler, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref ResourceStartedHandlers, f, newHandler);
                }
                while ((object)handler != (object)newHandler);
            }
            remove
            {
                EventHandler handler = ResourceStartedHandlers;
                EventHandler newHandler;
                do
                {
                    newHandler = handler;
                    EventHandler f = (EventHandler)Delegate.Remove(newHandler, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref ResourceStartedHandlers, f, newHandler);
                }
                while ((object)handler != (object)newHandler);
            }
        }

        // ServiceTerminatedHandlers
        public event EventHandler<ResourceTerminationEventArgs> ServiceTerminated
        {
            add
            {
                EventHandler<ResourceTerminationEventArgs> handler = ServiceTerminatedHandlers;
                EventHandler<ResourceTerminationEventArgs> newHandler;
                do
                {
                    newHandler = handler;
                    EventHandler<ResourceTerminationEventArgs> f = (EventHandler<ResourceTerminationEventArgs>)Delegate.Combine(newHandler, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref ServiceTerminatedHandlers, f, newHandler);
                }
                while ((object)handler != (object)newHandler);
            }
            remove
            {
                EventHandler<ResourceTerminationEventArgs> handler = ServiceTerminatedHandlers;
                EventHandler<ResourceTerminationEventArgs> newHandler;
                do
                {
                    newHandler = handler;
                    EventHandler<ResourceTerminationEventArgs> f = (EventHandler<ResourceTerminationEventArgs>)Delegate.Remove(newHandler, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref ServiceTerminatedHandlers, f, newHandler);
                }
                while ((object)handler != (object)newHandler);
            }
        }

        // ServiceStartedHandlers
        public event EventHandler ServiceStarted
        {
            add
            {
                EventHandler handler = ServiceStartedHandlers;
                EventHandler newHandler;
                do
                {
                    newHandler = handler;
                    EventHandler f = (EventHandler)Delegate.Combine(newHandler, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref ServiceStartedHandlers, f, newHandler);
                }
                while ((object)handler != (object)newHandler);
            }
            remove
            {
                EventHandler handler = ServiceStartedHandlers;
                EventHandler newHandler;
                do
                {
                    newHandler = handler;
                    EventHandler f = (EventHandler)Delegate.Remove(newHandler, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref ServiceStartedHandlers, f, newHandler);
                }
                while ((object)handler != (object)newHandler);
            }
        }

        #endregion
    }
}
