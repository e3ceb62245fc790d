/*
 * Runs agent jobs against the management group named by the MSServer setting, opening a new
 * connection in each public method. Repair, uninstall, delete and reset first find the
 * agent-managed computers whose principal name equals the trimmed server name, ignoring case, and
 * then make one administration call on all of them. Each job returns a successful ProcessResult
 * whose HTML message carries the encoded server name. Failures come back as exceptions, not as
 * unsuccessful results, and their messages begin with two spaces. DeletePending rejects a
 * computer's pending actions, and GetAgents lists every agent-managed computer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using Microsoft.EnterpriseManagement;
using Microsoft.EnterpriseManagement.Administration;
using Microsoft.EnterpriseManagement.Common;

namespace SelfService.Models
{
    /// <summary>
    /// Installs, repairs, uninstalls, deletes and resets agents through the management group.
    /// </summary>
    public class Agent
    {
        public string ServerName { get; set; }
        public string Action { get; set; }
        public SelectList Values { get; set; }

        /// <summary>
        /// Installs, repairs or uninstalls the agent on ServerName, as Action says.
        /// </summary>
        public static ProcessResult AgentWork(Agent agent)
        {
            using ManagementGroup mg = new ManagementGroup(SiteGlobal.MSServer);
            string done;
            // Any Action other than Install or Repair uninstalls, including null or a misspelt
            // value.
            if (agent.Action == "Install")
            {
                // Install passes the trimmed name itself, because the computer has no agent yet
                // for FindAgent to look up.
                mg.Administration.InstallAgents(new List<string> { ServerNameOf(agent) });
                done = "installed on";
            }
            else if (agent.Action == "Repair")
            {
                // FindAgent throws when no agent matches, so Repair and Uninstall fail before the
                // SDK is called.
                mg.Administration.RepairAgents(FindAgent(mg, agent));
                done = "repaired on";
            }
            else
            {
                mg.Administration.UninstallAgents(FindAgent(mg, agent));
                done = "uninstalled from";
            }
            // Example: Action Repair on " web01 " gives "Agent repaired on <strong>web01</strong>
            // successfully".
            return Done("Agent " + done, agent.ServerName);
        }

        public static ProcessResult DeleteAgent(Agent agent)
        {
            using ManagementGroup mg = new ManagementGroup(SiteGlobal.MSServer);
            mg.Administration.DeleteAgentManagedComputers(FindAgent(mg, agent));
            return Done("Agent deleted from", agent.ServerName);
        }

        public static ProcessResult ResetAgent(Agent agent)
        {
            using ManagementGroup mg = new ManagementGroup(SiteGlobal.MSServer);
            mg.Administration.ResetAgents(FindAgent(mg, agent));
            return Done("Agent reset on", agent.ServerName);
        }

        /// <summary>
        /// Removes the pending agent actions of the computer, so that the next action can run.
        /// </summary>
        public static void DeletePending(string serverName)
        {
            using ManagementGroup mg = new ManagementGroup(SiteGlobal.MSServer);
            // The match ignores case but not surrounding spaces, because this name is not trimmed
            // as it is in FindAgent; when nothing matches, an empty list is passed to the reject
            // call.
            List<AgentPendingAction> pending = mg.Administration.GetAgentPendingActions()
                .Where(p => string.Equals(p.AgentName, serverName, StringComparison.OrdinalIgnoreCase)).ToList();
            mg.Administration.RejectAgentPendingActions(pending);
        }

        public static List<EnterpriseManagementObject> GetAgents()
        {
            using ManagementGroup mg = new ManagementGroup(SiteGlobal.MSServer);
            // ToList runs the enumeration while the connection is still open, because the using
            // declaration disposes of it when the method returns.
            return mg.Administration.GetAgentManagedComputers().Cast<EnterpriseManagementObject>().ToList();
        }

        private static string ServerNameOf(Agent agent)
        {
            if (string.IsNullOrWhiteSpace(agent.ServerName))
            {
                throw new Exception("  Please enter a server name");
            }
            // Trimming lets " web01 " match the principal name web01.
            return agent.ServerName.Trim();
        }

        private static List<AgentManagedComputer> FindAgent(ManagementGroup mg, Agent agent)
        {
            string serverName = ServerNameOf(agent);
            // Several agents can match one name when letter case is ignored; all of them are
            // returned and acted on together.
            List<AgentManagedComputer> agents = mg.Administration.GetAgentManagedComputers()
                .Where(a => string.Equals(a.PrincipalName, serverName, StringComparison.OrdinalIgnoreCase)).ToList();
            if (agents.Count < 1)
            {
                throw new Exception("  No agent found on " + serverName);
            }
            return agents;
        }

        private static ProcessResult Done(string what, string serverName)
        {
            ProcessResult result = new ProcessResult();
            // The name is HTML-encoded because the message is shown as markup next to the strong
            // tags.
            result.Message = what + " <strong>" + System.Web.HttpUtility.HtmlEncode(serverName.Trim()) + "</strong> successfully";
            result.Successful = true;
            return result;
        }
    }
}
