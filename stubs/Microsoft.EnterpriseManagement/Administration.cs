// Stand-in for the Operations Manager SDK, written for the SelfService portal:
// agent-managed computers and pending agent actions of the in-memory management group.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;
using Microsoft.EnterpriseManagement.Monitoring;

namespace Microsoft.EnterpriseManagement.Administration
{
    public class AgentManagedComputer : EnterpriseManagementObject
    {
        internal AgentManagedComputer(Guid id, string principalName)
        {
            Id = id;
            Name = principalName;
            DisplayName = principalName;
            PrincipalName = principalName;
        }

        public string PrincipalName { get; private set; }
    }

    public class AgentPendingAction
    {
        internal AgentPendingAction(string agentName)
        {
            AgentName = agentName;
        }

        public string AgentName { get; private set; }
    }

    public class AgentAdministration
    {
        public ReadOnlyCollection<AgentManagedComputer> GetAgentManagedComputers()
        {
            lock (Store.Sync)
            {
                return Store.Agents.ToList().AsReadOnly();
            }
        }

        public ReadOnlyCollection<AgentPendingAction> GetAgentPendingActions()
        {
            lock (Store.Sync)
            {
                return Store.PendingActions.ToList().AsReadOnly();
            }
        }

        public void RejectAgentPendingActions(IList<AgentPendingAction> actions)
        {
            lock (Store.Sync)
            {
                Store.PendingActions.RemoveAll(actions.Contains);
            }
        }

        // Each name becomes an agent-managed computer with a Windows computer object.
        public void InstallAgents(IList<string> principalNames)
        {
            lock (Store.Sync)
            {
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (string name in principalNames)
                {
                    if (string.IsNullOrEmpty(name))
                    {
                        throw new ArgumentException("An agent needs a computer name");
                    }
                    CheckNoPendingAction(name);
                    if (!seen.Add(name) || FindAgent(name) != null)
                    {
                        throw new InvalidOperationException("Agent already installed on " + name);
                    }
                }
                ManagementPackClass windowsComputer = Store.FindClass("Microsoft.Windows.Computer");
                foreach (string name in principalNames)
                {
                    MonitoringObject computer = WindowsComputers(name).FirstOrDefault();
                    if (computer == null)
                    {
                        computer = new MonitoringObject { Id = Guid.NewGuid(), Class = windowsComputer, Name = name, DisplayName = name, PrincipalName = name };
                        Store.Objects.Add(computer);
                    }
                    // The agent is only recorded here and nothing is installed on the computer,
                    // unlike the SDK, which pushes an agent to it.
                    Store.Agents.Add(new AgentManagedComputer(computer.Id, name));
                }
            }
        }

        public void RepairAgents(IList<AgentManagedComputer> agents)
        {
            // Repair and reset only run the checks in Work here and change nothing in the store,
            // unlike the SDK, where each starts a job on the agent.
            Work(agents, a => { });
        }

        public void ResetAgents(IList<AgentManagedComputer> agents)
        {
            Work(agents, a => { });
        }

        public void UninstallAgents(IList<AgentManagedComputer> agents)
        {
            Work(agents, Remove);
        }

        public void DeleteAgentManagedComputers(IList<AgentManagedComputer> agents)
        {
            Work(agents, Remove);
        }

        private static void Work(IList<AgentManagedComputer> agents, Action<AgentManagedComputer> work)
        {
            lock (Store.Sync)
            {
                foreach (AgentManagedComputer agent in agents)
                {
                    CheckNoPendingAction(agent.PrincipalName);
                    if (FindAgent(agent.PrincipalName) == null)
                    {
                        throw new InvalidOperationException(agent.PrincipalName + " is not an agent-managed computer");
                    }
                }
                foreach (AgentManagedComputer agent in agents)
                {
                    work(FindAgent(agent.PrincipalName));
                }
            }
        }

        private static void Remove(AgentManagedComputer agent)
        {
            Store.Agents.Remove(agent);
            foreach (MonitoringObject computer in WindowsComputers(agent.PrincipalName).ToList())
            {
                Store.Objects.Remove(computer);
            }
        }

        private static void CheckNoPendingAction(string name)
        {
            if (Store.PendingActions.Any(a => Store.SameName(a.AgentName, name)))
            {
                throw new InvalidOperationException("There is an existing pending action for agent " + name);
            }
        }

        private static AgentManagedComputer FindAgent(string name)
        {
            return Store.Agents.FirstOrDefault(a => Store.SameName(a.PrincipalName, name));
        }

        private static IEnumerable<MonitoringObject> WindowsComputers(string name)
        {
            ManagementPackClass windowsComputer = Store.FindClass("Microsoft.Windows.Computer");
            return Store.Objects.Where(o => o.Class.DerivesFrom(windowsComputer) && Store.SameName(o.PrincipalName ?? o.DisplayName, name));
        }
    }
}
