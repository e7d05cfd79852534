using System;
using System.ComponentModel.Design;

namespace WardMeBruh.Configuration
{
    public class Waiting
    {
        public void ConfigurationComplete(bool configDone)
        { 
            // Waiting for all Configuration to be done
            if (configDone == true)
            {
                // With no subscribers nothing is raised; every call with true raises it again.
                StatusChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        //Iniitalize small event system for waiting on configurations

        public event EventHandler StatusChanged;
    }
}
