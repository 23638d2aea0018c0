/*
 * Holds the state kept for one managed resource process. Resources stores these by PID text,
 * replaces Status and Heartbeat on each status message, and reads them when checking for missed or
 * abnormal reports.
 */
using System;
using System.Diagnostics;

namespace Bravilio.ixreRio.SystemAgent {
    /// <summary>
    /// A periodically updated set of statistics about a resource managed by this system agent.
    /// </summary>
    public class Resource {

        /// <summary>
        /// This is null until the first report arrives, and heartbeat checks set its HealthCode to
        /// RESOURCE_NOT_RUNNING when reports stop.
        /// </summary>
        private ixreRio.Admin.Message.ResourceStatus status;

        /// <summary>
        /// Resources.add files the PID under this type, so it must be set before add is called.
        /// </summary>
        private String type;

        private int pid;

        private String processName;

        private Boolean isRunning;

        private Process process;

        /// <summary>
        /// This is the expected interval between reports, and a gap longer than twice this flags
        /// the resource.
        /// </summary>
        private TimeSpan heartbeat;

        public ixreRio.Admin.Message.ResourceStatus Status {
            get {
                return this.status;
            }

            set {
                this.status = value;
            }
        }


        public String ResourceType { 
            get {
                return this.type;
            }

            set {
                this.type = value;
            }
        }

        public int PID {
            get {
                return this.pid;
            }

            set {
                this.pid = value;
            }
        }

        public String ProcessName {
            get {
                return this.processName;
            }

            set {
                this.processName = value;
            }
        }

        public Boolean IsRunning {
            get {
                return this.isRunning;
            }

            set {
                this.isRunning = value;
            }
        }

        public Process ResourceProcess {
            get {
                return this.process;
            }

            set {
                this.process = value;
            }
        }

        public TimeSpan Heartbeat {
            get {
                return this.heartbeat;
            }

            set {
                this.heartbeat = value;
            }
        }

    }
}
