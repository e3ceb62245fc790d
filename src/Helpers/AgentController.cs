/*
 * Serves the agent pages: install, repair, uninstall, delete and reset, plus a result page, a
 * pending-action cleanup and an agent list partial. Every GET except Repair, AgentResult and
 * GetAgents passes through a license gate from Quarovel.CheckLicense. For Full licenses the gate
 * also needs the user to appear in SiteGlobal.LicensedUsers; Trial licenses skip that check. Each
 * POST sets its own Action, calls the Agent model (AgentWork, DeleteAgent or ResetAgent) and logs
 * an event naming the server and user. It then renders _InstallLoading with the ProcessResult. An
 * exception reporting an existing pending action makes the POST call Agent.DeletePending and
 * return _PendingMgt instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using SelfService.Models;
using Microsoft.EnterpriseManagement.Common;
using System.Security.Principal;

namespace SelfService.Helpers
{
    public class AgentController : Controller
    {
        // GET Agents/Install
        public ActionResult Install()
        {
            // An invalid license shows LicenseExpired. A valid Full license needs the user in the
            // licensed list, and a valid Trial license lets any user through. A valid license of
            // any other type falls through to the LicenseExpired at the end.
            if (Quarovel.CheckLicense().LicenseValid)
            {
                if (Quarovel.CheckLicense().LicenseType == "Full")
                {
                    string myUser = User.Identity.Name.ToLower();
                    // This is a case-insensitive substring test of the lowercased login name
                    // against the whole stored comma-separated LicensedUsers string.
                    if (SiteGlobal.LicensedUsers.ToLower().Contains(myUser))
                    {
                        Agent myAgent = new Agent() { Action = "Install" };
                        return View(myAgent);
                    }
                    else
                    {
                        // A user who is not listed is sent to User/AddUser with the lowercased
                        // name as UsertoAdd.
                        return RedirectToAction("AddUser", "User", new { UsertoAdd = myUser });
                    }
                }
                else if (Quarovel.CheckLicense().LicenseType == "Trial")
                {
                    Agent myAgent = new Agent() { Action = "Install" };
                    return View(myAgent);
                }
            }
            else
            {
                return View("LicenseExpired");
            }

            // Reached only when the license is valid but its type is neither "Full" nor "Trial".
            return View("LicenseExpired");
        }

        // POST Agents/Install
        [HttpPost]
        public ActionResult Install(Agent installAgent)
        {

            // Action is set here, so the operation is fixed by this action method whatever value
            // the form posted.
            installAgent.Action = "Install";
            ProcessResult myResult = new ProcessResult();
            try
            {
                // The result of AgentWork replaces the empty ProcessResult. If AgentWork throws,
                // the catch fills in the original empty one.
                myResult = Agent.AgentWork(installAgent);
                // The event is written only after AgentWork returns without throwing. Each POST
                // action passes its own event number: 121 here, then 122 through 125 for repair,
                // uninstall, delete and reset.
                Core.CreateEventLog("SCOM Agent Installed on " + installAgent.ServerName + " by " + User.Identity.Name, 121);
            }
            catch (Exception ex)
            {
                // The pending-action case is spotted by matching the exception text. The pending
                // entry for ServerName is removed and _PendingMgt is returned with the same posted
                // model instead of the result partial.
                if (ex.Message.Contains("There is an existing pending action for agent"))
                {
                    Agent.DeletePending(installAgent.ServerName);
                    return PartialView("_PendingMgt", installAgent);
                }

                // Error messages carry the same HTML bold prefix style as the success messages, so
                // the partial shows both alike.
                myResult.Message = "<b>Error:</b> " + ex.Message;
                myResult.Successful = false;
            }
            return PartialView("_InstallLoading", myResult);
        }

        // GET Agents/Repair
        public ActionResult Repair()
        {
            // The Repair GET builds its dropdown straight away, with no license or user check.
            List<EnterpriseManagementObject> myAgents = Agent.GetAgents();
            Agent myAgent = new Agent();
            // Each option uses DisplayName as both its value and its text.
            myAgent.Values = new SelectList(myAgents, "DisplayName", "DisplayName");
            myAgent.Action = "Repair";
            return View(myAgent);
        }

        // POST Agents/Repair
        [HttpPost]
        public ActionResult Repair(Agent repairAgent)
        {
            repairAgent.Action = "Repair";
            ProcessResult myResult = new ProcessResult();
            try
            {
                // Repair goes through the same AgentWork call as install and uninstall, told apart
                // only by Action.
                myResult = Agent.AgentWork(repairAgent);
                Core.CreateEventLog("SCOM Agent Repair ran on " + repairAgent.ServerName + " by " + User.Identity.Name, 122);
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("There is an existing pending action for agent"))
                {
                    Agent.DeletePending(repairAgent.ServerName);
                    return PartialView("_PendingMgt", repairAgent);
                }

                myResult.Message = "<b>Error:</b> " + ex.Message;
                myResult.Successful = false;
            }
            return PartialView("_InstallLoading", myResult);
        }

        // GET Agents/Uninstall
        public ActionResult Uninstall()
        {
            // Same license and user gate as Install, ending in the same LicenseExpired fallback.
            if (Quarovel.CheckLicense().LicenseValid)
            {
                if (Quarovel.CheckLicense().LicenseType == "Full")
                {
                    string myUser = User.Identity.Name.ToLower();
                    if (SiteGlobal.LicensedUsers.ToLower().Contains(myUser))
                    {
                        Agent myAgent = new Agent() { Action = "Uninstall" };
                        return View(myAgent);
                    }
                    else
                    {
                        return RedirectToAction("AddUser", "User", new { UsertoAdd = myUser });
                    }
                }
                else if (Quarovel.CheckLicense().LicenseType == "Trial")
                {
                    Agent myAgent = new Agent() { Action = "Uninstall" };
                    return View(myAgent);
                }
            }
            else
            {
                return View("LicenseExpired");
            }

            return View("LicenseExpired");
        }


        // POST Agents/Uninstall
        [HttpPost]
        public ActionResult Uninstall(Agent uninstallAgent)
        {
            uninstallAgent.Action = "Uninstall";
            ProcessResult myResult = new ProcessResult();
            try
            {
                // Uninstall also goes through AgentWork, with Action "Uninstall".
                myResult = Agent.AgentWork(uninstallAgent);
                Core.CreateEventLog("SCOM Agent Uninstall ran on " + uninstallAgent.ServerName + " by " + User.Identity.Name, 123);
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("There is an existing pending action for agent"))
                {
                    Agent.DeletePending(uninstallAgent.ServerName);
                    return PartialView("_PendingMgt", uninstallAgent);
                }
                myResult.Message = "<b>Error:</b> " + ex.Message;
                myResult.Successful = false;
            }
            return PartialView("_InstallLoading", myResult);
        }

        // GET Agents/Delete
        public ActionResult Delete()
        {
            if (Quarovel.CheckLicense().LicenseValid)
            {
                if (Quarovel.CheckLicense().LicenseType == "Full")
                {
                    string myUser = User.Identity.Name.ToLower();
                    if (SiteGlobal.LicensedUsers.ToLower().Contains(myUser))
                    {
                        // The agent list is fetched only after the user passes the Full-license
                        // check, so rejected users never trigger Agent.GetAgents.
                        List<EnterpriseManagementObject> myAgents = Agent.GetAgents();
                        Agent myAgent = new Agent();
                        myAgent.Values = new SelectList(myAgents, "DisplayName", "DisplayName");
                        myAgent.Action = "Delete";
                        return View(myAgent);
                    }
                    else
                    {
                        return RedirectToAction("AddUser", "User", new { UsertoAdd = myUser });
                    }
                }
                else if (Quarovel.CheckLicense().LicenseType == "Trial")
                {
                    // A Trial license builds the same dropdown without the licensed-user check.
                    List<EnterpriseManagementObject> myAgents = Agent.GetAgents();
                    Agent myAgent = new Agent();
                    myAgent.Values = new SelectList(myAgents, "DisplayName", "DisplayName");
                    myAgent.Action = "Delete";
                    return View(myAgent);
                }
            }
            else
            {
                return View("LicenseExpired");
            }

            return View("LicenseExpired");
        }


        // POST Agents/Delete
        [HttpPost]
        public ActionResult Delete(Agent uninstallAgent)
        {
            uninstallAgent.Action = "Delete";
            ProcessResult myResult = new ProcessResult();
            try
            {
                // Delete calls Agent.DeleteAgent rather than AgentWork, although Action is still
                // set to "Delete" first.
                myResult = Agent.DeleteAgent(uninstallAgent);
                Core.CreateEventLog("SCOM Agent Delete ran on " + uninstallAgent.ServerName + " by " + User.Identity.Name, 124);
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("There is an existing pending action for agent"))
                {
                    Agent.DeletePending(uninstallAgent.ServerName);
                    return PartialView("_PendingMgt", uninstallAgent);
                }
                myResult.Message = "<b>Error:</b> " + ex.Message;
                myResult.Successful = false;
            }
            return PartialView("_InstallLoading", myResult);
        }

        // GET Agents/Reset
        public ActionResult Reset()
        {
            if (Quarovel.CheckLicense().LicenseValid)
            {
                if (Quarovel.CheckLicense().LicenseType == "Full")
                {
                    string myUser = User.Identity.Name.ToLower();
                    if (SiteGlobal.LicensedUsers.ToLower().Contains(myUser))
                    {
                        // Reset builds the same DisplayName dropdown as Delete, behind the same
                        // gate.
                        List<EnterpriseManagementObject> myAgents = Agent.GetAgents();
                        Agent myAgent = new Agent();
                        myAgent.Values = new SelectList(myAgents, "DisplayName", "DisplayName");
                        myAgent.Action = "Reset";
                        return View(myAgent);
                    }
                    else
                    {
                        return RedirectToAction("AddUser", "User", new { UsertoAdd = myUser });
                    }
                }
                else if (Quarovel.CheckLicense().LicenseType == "Trial")
                {
                    List<EnterpriseManagementObject> myAgents = Agent.GetAgents();
                    Agent myAgent = new Agent();
                    myAgent.Values = new SelectList(myAgents, "DisplayName", "DisplayName");
                    myAgent.Action = "Reset";
                    return View(myAgent);
                }
            }
            else
            {
                return View("LicenseExpired");
            }

            return View("LicenseExpired");
        }


        // POST Agents/Reset
        [HttpPost]
        public ActionResult Reset(Agent resetAgent)
        {
            resetAgent.Action = "Reset";
            ProcessResult myResult = new ProcessResult();
            try
            {
                // Reset calls Agent.ResetAgent, which gets the model with Action "Reset".
                myResult = Agent.ResetAgent(resetAgent);
                Core.CreateEventLog("SCOM Agent Reset ran on " + resetAgent.ServerName + " by " + User.Identity.Name, 125);
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("There is an existing pending action for agent"))
                {
                    Agent.DeletePending(resetAgent.ServerName);
                    return PartialView("_PendingMgt", resetAgent);
                }
                myResult.Message = "<b>Error:</b> " + ex.Message;
                myResult.Successful = false;
            }
            return PartialView("_InstallLoading", myResult);
        }

        // GET Agents/AgentResult
        [ValidateInput(false)]
        public ActionResult AgentResult(String message, String success)
        {
            // ValidateInput(false) lets the message query value carry markup, such as the <b> tags
            // the other actions build, which request validation would otherwise reject.
            ProcessResult myResult = new ProcessResult();
            // Convert.ToBoolean accepts "True" or "False" in any letter case and turns null into
            // false. Any other text throws a FormatException.
            myResult.Successful = Convert.ToBoolean(success);
            myResult.Message = message;
            return View(myResult);
        }

        // POST - Agents/DeletePending
        [HttpPost]
        public ActionResult DeletePending(Agent myAgent)
        {
            // After the pending entry is removed, the Install view is rendered without a model
            // rather than redirecting.
            Agent.DeletePending(myAgent.ServerName);
            return View("Install");
        }

        // GET Agents/GetAgents
        public PartialViewResult GetAgents()
        {
            // Starts empty so the list can be filled by either branch below.
            List<EnterpriseManagementObject> myAgents = new List<EnterpriseManagementObject>();
            //   If SCOM auth is set up, impersonate the user while pulling back the agents
            if (SiteGlobal.SCOMAuth == true)
            {
                // The cast needs a WindowsIdentity, so this branch works only under Windows
                // authentication. While the impersonation is active, Agent.GetAgents runs with the
                // caller's credentials.
                WindowsImpersonationContext impersonationContext = ((WindowsIdentity)User.Identity).Impersonate();
                try
                {
                    myAgents = Agent.GetAgents();
                }
                finally
                {
                    // Undo runs in the finally block, so the thread returns to the process
                    // identity even when GetAgents throws.
                    impersonationContext.Undo();
                }
            }
            else
            {
                // Without SCOMAuth the agents are read under the process identity.
                myAgents = Agent.GetAgents();
            }


            Agent myAgent = new Agent();
            // The partial gets the same DisplayName-to-DisplayName list that the Repair, Delete
            // and Reset pages build.
            myAgent.Values = new SelectList(myAgents, "DisplayName", "DisplayName");
            return PartialView("_AgentPartialView", myAgent);
        }
    }
}
