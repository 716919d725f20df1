/*
 * Pairs an agent process with its session interface in two public fields that the constructor
 * fills from its arguments.
 */
using Mimerex.Monitoring.Protocol;

using System.Diagnostics;
using System.Windows.Forms;

namespace Mimerex.Monitoring.Agent
{
    public class Session
    {
        public Process Agent;
        public ISessionInterface SessionInterface;
        public Session(Process agent,ISessionInterface sessionInterface)
        {
            Agent = agent;
            SessionInterface = sessionInterface;
        }
    }
}
