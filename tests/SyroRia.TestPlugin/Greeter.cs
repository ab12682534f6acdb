using System;
using Zenlefen.Logger;

namespace Zenlefen.Tests.Plugin
{
    // A caller's plug-in interface and the class that implements it, for the loader tests
    public interface IGreeter
    {
        string Greet(string name);
        void Log(CrossDomainLogger logger, string message);
    }

    public class Greeter : MarshalByRefObject, IGreeter
    {
        public string Greet(string name)
        {
            return "Hello " + name + " from " + AppDomain.CurrentDomain.FriendlyName;
        }

        public void Log(CrossDomainLogger logger, string message)
        {
            logger.LogCallbackForDLLs(new QLogEntry(message + " from " + AppDomain.CurrentDomain.FriendlyName, LOG_LEVEL.L2_INFO, "Plugin"));
        }
    }
}
