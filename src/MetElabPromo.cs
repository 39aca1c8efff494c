/*
 * Runs promotion processing as a Windows service: OnStart hands the start arguments to a separate
 * thread, which creates the worker in ep and starts its run, so the start call returns at once.
 * OnStop asks that worker to stop, waits, disposes it and clears ep.
 */
using System;
using System.IO.Ports;
using System.ServiceProcess;
using System.Threading;
using System.Windows;

namespace MetPPromo
{
    public class MetElabPromo : ServiceBase
    {
        private System.ComponentModel.IContainer components;

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            ServiceName = "Service1";
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        public MetElabPromo()
        {
            InitializeComponent();
        }


        // Start() launches a new Thread then exits
        protected override void OnStart(string[] args)
        {
             strtThread = new Thread(Start);
                strtThread.Start(args);
        }

        protected override void OnStop()
        {
            // Only the start thread sets ep, so a stop that arrives before Start has assigned it
            // finds null and stops nothing.
            if (ep != null)
            {
                ep.Stop();
                Thread.Sleep(1000);

                // if "running" we must dispose everything
                // before exiting
                ep.Dispose();
                ep = null;
            }
        }

        protected Thread strtThread;
        protected ElabPromo ep;

        protected virtual void Start(object obj)
        {
            String[] s = (String[])obj;
            ep = new ElabPromo(s);
            if (ep.GetType().Equals(typeof(ElabPromo)))
            {
                ep.ElaboraPromozioni();
            }
        }
    }
}
