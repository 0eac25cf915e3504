/*
 * Windows service shell named HTServer, whose OnStart and OnStop call Run and Stop on one Server
 * instance that lives as long as the service object.
 */
using System.ComponentModel;
using System.ServiceProcess;
using HTServerServer;

namespace HTServer
{
    public class HTServerService : ServiceBase
    {
        private System.ComponentModel.IContainer components = null;
        private readonly Server server = new Server();

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        private void InitializeComponent()
        { 
            this.CanShutdown=true;
            this.ServiceName = "HTServer";
        }

        #endregion

        public HTServerService()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            // OnStart has to return before the service control manager treats the start as
            // complete.
            server.Run();
        }

        protected override void OnStop()
        {
            server.Stop();
        }
    }
}
