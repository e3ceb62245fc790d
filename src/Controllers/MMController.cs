/*
 * Serves the maintenance-mode pages for Windows computers, Unix computers, groups and classes,
 * plus instant maintenance and schedule management. Each GET page action first checks the license
 * from Quarovel.CheckLicense. For "Full" or "MMNew" licenses it also requires the signed-in user
 * to appear in SiteGlobal.LicensedUsers, and sends unknown users to UserController.AddUser. The
 * Get* partial actions load target lists through ScomObjects, running as the caller when
 * SiteGlobal.SCOMAuth is set. The POST actions pass the bound MMObjects or schedule ID to
 * MMObjects or MMSchedule and render the ProcessResult through the _InstallLoading partial.
 */
using Microsoft.EnterpriseManagement.Common;
using SelfService.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using Microsoft.EnterpriseManagement.Configuration;
using System.Security.Principal;
using System.Net;


namespace SelfService.Controllers
{
    public class MMController : Controller
    {
        /// <summary>
        /// There are three outcomes. A valid "Full" or "MMNew" license shows the page only to
        /// listed users. A valid "Trial" or "MMOld" license shows it to anyone. An invalid license,
        /// or a valid one of any other type, falls through to the LicenseExpired view. The
        /// computers string reaches the view unchanged in ObjectParameter.
        /// </summary>
        public ActionResult Windows(string computers)
        {
            if (Quarovel.CheckLicense().LicenseValid) //blocks all pages if license invalid
            {
                if (Quarovel.CheckLicense().LicenseType == "Full" || Quarovel.CheckLicense().LicenseType == "MMNew") //doesnt block view if license type is valid
                {
                    string CurrentUser = User.Identity.Name.ToLower();
                    // Both the user name and the whole setting are lowered first, so "DOMAIN\Bob"
                    // matches a stored "domain\bob". The test is a substring search over the
                    // comma-joined setting, not a lookup of separate entries.
                    if (SiteGlobal.LicensedUsers.ToLower().Contains(CurrentUser))//check active directory username if LicensedUsers contains this
                    {
                        MMObjects computer = new MMObjects();
                        computer.ObjectParameter = computers;
                        return View(computer);
                    }//if not redirect to add user page
                    else
                    {
                        // Passes the lowered name as UsertoAdd, which UserController.AddUser puts
                        // into the Admin model of its form.
                        return RedirectToAction("AddUser", "User", new { UsertoAdd = CurrentUser });
                    }
                }
                else if (Quarovel.CheckLicense().LicenseType == "Trial" || Quarovel.CheckLicense().LicenseType == "MMOld")
                {
                    MMObjects computer = new MMObjects();
                    computer.ObjectParameter = computers;
                    return View(computer);
                }
            }
            // Reached when LicenseValid is false, and also when the license is valid but its type
            // matches neither branch.
            return View("LicenseExpired");
        }

        /// <summary>
        /// pr is created before the try so the catch always has an object to fill. If DoMaintenance
        /// throws, the fresh result carries the error. If DoMaintenance succeeds but the log call
        /// throws, the returned result is overwritten as failed. The log entry is written only
        /// after DoMaintenance returns.
        /// </summary>
        [HttpPost]
        public ActionResult Windows(MMObjects computer)
        {
            ProcessResult pr = new ProcessResult();
            try
            {
                pr = MMObjects.DoMaintenance(computer);
                
                Core.CreateEventLog("SCOM Schedule Maintenance for Windows Computers Schedule \"" + pr.TaskName + "\" created by " + User.Identity.Name, 131);
            }
            catch (Exception ex)
            {
                // The message is built with a <b> tag followed by the exception text as it stands.
                pr.Message = "<b>Error:</b> " + ex.Message;
                pr.Successful = false;
            }

            return PartialView("_InstallLoading", pr);
        }

        /// <summary>
        /// Example: "Web01,DB02" becomes ["web01","db02"]. Entries are not trimmed, so "web01,
        /// db02" yields " db02" with a leading space. When computers is null the array stays null,
        /// and GetTargetObjects receives null.
        /// </summary>
        public PartialViewResult GetWindowsComputers(string computers)
        {
            string[] computerarray = null;

            if (computers != null)
            {
                computerarray = computers.ToLower().Split(',');
            }

            List<EnterpriseManagementObject> computerList = new List<EnterpriseManagementObject>();
            if (SiteGlobal.SCOMAuth)
            {
                // The cast to WindowsIdentity needs Windows authentication; any other identity
                // type makes the cast throw. With SCOMAuth on, the lookup runs under the caller's
                // own account.
                WindowsImpersonationContext impersonationContext;
                impersonationContext = ((WindowsIdentity)User.Identity).Impersonate();
                try
                {
                    computerList = ScomObjects.GetWindowsComputers();
                }
                finally
                {
                    // Undo sits in finally so the thread returns to its own identity even when the
                    // lookup throws. Without it, later work on the same thread would keep running
                    // as the caller.
                    impersonationContext.Undo();
                }
            }
            else
            {
                // With SCOMAuth off, the lookup runs under the process identity rather than the
                // caller's.
                computerList = ScomObjects.GetWindowsComputers();
            }
            

            // TypeOfObjects is a plain label for the partial view. TargetObjectsList is built from
            // the full computer list combined with the lowered requested names.
            var mmTargetObjects = new MMTargetObjects();
            mmTargetObjects.TypeOfObjects = "Computers";
            mmTargetObjects.TargetObjectsList = MMTargetObjects.GetTargetObjects(computerList, computerarray);
            return PartialView("_TargetObjectsPartial", mmTargetObjects);
        }

        /// <summary>
        /// Uses the same license and user gate as Windows. The gate is repeated in every GET page
        /// action here, so a change to it has to be made in each one.
        /// </summary>
        public ActionResult Unix(string computers)
        {
            if (Quarovel.CheckLicense().LicenseValid) //blocks all pages if license invalid
            {
                if (Quarovel.CheckLicense().LicenseType == "Full" || Quarovel.CheckLicense().LicenseType == "MMNew") //doesnt block view if license type is valid
                {
                    string CurrentUser = User.Identity.Name.ToLower();
                    if (SiteGlobal.LicensedUsers.ToLower().Contains(CurrentUser))//check active directory username if LicensedUsers contains this
                    {

                        MMObjects computer = new MMObjects();
                        computer.ObjectParameter = computers;
                        return View(computer);

                    }//if not redirect to add user page
                    else
                    {
                        return RedirectToAction("AddUser", "User", new { UsertoAdd = CurrentUser });
                    }
                }
                else if (Quarovel.CheckLicense().LicenseType == "Trial" || Quarovel.CheckLicense().LicenseType == "MMOld")
                {
                    MMObjects computer = new MMObjects();
                    computer.ObjectParameter = computers;
                    return View(computer);
                }
            }
            return View("LicenseExpired");
        }

        /// <summary>
        /// Works like the Windows POST; only the log text and the number passed to CreateEventLog
        /// differ.
        /// </summary>
        [HttpPost]
        public ActionResult Unix(MMObjects computer)
        {
            ProcessResult pr = new ProcessResult();
            try
            {
                pr = MMObjects.DoMaintenance(computer);
                
                Core.CreateEventLog("SCOM Schedule Maintenance for Unix Computers Schedule \"" + pr.TaskName + "\" created by " + User.Identity.Name, 132);
            }
            catch (Exception ex)
            {
                pr.Message = "<b>Error:</b> " + ex.Message;
                pr.Successful = false;
            }

            return PartialView("_InstallLoading", pr);
        }

        /// <summary>
        /// Same splitting, null handling and impersonation as GetWindowsComputers, but the source
        /// is ScomObjects.GetUnixComputers. The label is still "Computers".
        /// </summary>
        public PartialViewResult GetUnixComputers(string computers)
        {
            string[] computerarray = null;

            if (computers != null)
            {
                computerarray = computers.ToLower().Split(',');
            }
            List<EnterpriseManagementObject> computerList = new List<EnterpriseManagementObject>();
            if (SiteGlobal.SCOMAuth)
            {
                WindowsImpersonationContext impersonationContext;
                impersonationContext = ((WindowsIdentity)User.Identity).Impersonate();
                try
                {
                    computerList = ScomObjects.GetUnixComputers();
                }
                finally
                {
                    impersonationContext.Undo();
                }

            }
            else
            {
                computerList = ScomObjects.GetUnixComputers();
            }
                

            var mmTargetObjects = new MMTargetObjects();
            mmTargetObjects.TypeOfObjects = "Computers";
            mmTargetObjects.TargetObjectsList = MMTargetObjects.GetTargetObjects(computerList, computerarray);
            return PartialView("_TargetObjectsPartial", mmTargetObjects);
        }

        /// <summary>
        /// The comma list in groups is carried to the view in ObjectParameter, the same way the
        /// computer pages carry theirs.
        /// </summary>
        public ActionResult Groups(string groups)
        {
            if (Quarovel.CheckLicense().LicenseValid) //blocks all pages if license invalid
            {
                if (Quarovel.CheckLicense().LicenseType == "Full" || Quarovel.CheckLicense().LicenseType == "MMNew") //doesnt block view if license type is valid
                {
                    string CurrentUser = User.Identity.Name.ToLower();
                    if (SiteGlobal.LicensedUsers.ToLower().Contains(CurrentUser))//check active directory username if LicensedUsers contains this
                    {


                        MMObjects group = new MMObjects();
                        group.ObjectParameter = groups;
                        return View(group);

                    }//if not redirect to add user page
                    else
                    {
                        return RedirectToAction("AddUser", "User", new { UsertoAdd = CurrentUser });
                    }
                }
                else if (Quarovel.CheckLicense().LicenseType == "Trial" || Quarovel.CheckLicense().LicenseType == "MMOld")
                {
                    MMObjects group = new MMObjects();
                    group.ObjectParameter = groups;
                    return View(group);
                }
            }
            return View("LicenseExpired");
        }

        /// <summary>
        /// Same flow as the other maintenance POSTs. The bound MMObjects goes to
        /// MMObjects.DoMaintenance unchanged.
        /// </summary>
        [HttpPost]
        public ActionResult Groups(MMObjects group)
        {
            ProcessResult pr = new ProcessResult();
            try
            {
                pr = MMObjects.DoMaintenance(group);
                
                Core.CreateEventLog("SCOM Schedule Maintenance for Groups Schedule \"" + pr.TaskName + "\" created by " + User.Identity.Name, 133);
            }
            catch (Exception ex)
            {
                pr.Message = "<b>Error:</b> " + ex.Message;
                pr.Successful = false;
            }

            return PartialView("_InstallLoading", pr);
        }
        /// <summary>
        /// Lowers and splits the requested names exactly like the computer lookups, then builds the
        /// list from ScomObjects.GetGroups with the label "Groups".
        /// </summary>
        public PartialViewResult GetGroups(string groups)
        {
            string[] grouparray = null;
            if (groups != null)
            {
                grouparray = groups.ToLower().Split(',');
            }
            List<EnterpriseManagementObject> groupList = new List<EnterpriseManagementObject>();
            if (SiteGlobal.SCOMAuth)
            {
                WindowsImpersonationContext impersonationContext;
                impersonationContext = ((WindowsIdentity)User.Identity).Impersonate();
                try
                {
                    groupList = ScomObjects.GetGroups();
                }
                finally
                {
                    impersonationContext.Undo();
                }

            }
            else
            {
                groupList = ScomObjects.GetGroups();
            }
                

            var mmTargetObjects = new MMTargetObjects();
            mmTargetObjects.TypeOfObjects = "Groups";
            mmTargetObjects.TargetObjectsList = MMTargetObjects.GetTargetObjects(groupList, grouparray);
            return PartialView("_TargetObjectsPartial", mmTargetObjects);
        }

        /// <summary>
        /// Takes a parameter named groups and stores it in ObjectParameter, just as the Groups page
        /// does.
        /// </summary>
        public ActionResult Class(string groups)
        {
            if (Quarovel.CheckLicense().LicenseValid) //blocks all pages if license invalid
            {
                if (Quarovel.CheckLicense().LicenseType == "Full" || Quarovel.CheckLicense().LicenseType == "MMNew") //doesnt block view if license type is valid
                {
                    string CurrentUser = User.Identity.Name.ToLower();
                    if (SiteGlobal.LicensedUsers.ToLower().Contains(CurrentUser))//check active directory username if LicensedUsers contains this
                    {
                        MMObjects group = new MMObjects();
                        group.ObjectParameter = groups;
                        return View(group);
                    }
                    else
                    {
                        return RedirectToAction("AddUser", "User", new { UsertoAdd = CurrentUser });
                    }
                }
                else if (Quarovel.CheckLicense().LicenseType == "Trial" || Quarovel.CheckLicense().LicenseType == "MMOld")
                {
                    MMObjects group = new MMObjects();
                    group.ObjectParameter = groups;
                    return View(group);
                }
            }
            return View("LicenseExpired");
        }

        /// <summary>
        /// Same flow as the other maintenance POSTs; only the log text differs.
        /// </summary>
        [HttpPost]
        public ActionResult Class(MMObjects classes)
        {
            ProcessResult pr = new ProcessResult();
            try
            {
                pr = MMObjects.DoMaintenance(classes);
                
                Core.CreateEventLog("SCOM Schedule Maintenance for Class Schedule \"" + pr.TaskName + "\" created by " + User.Identity.Name, 134);
            }
            catch (Exception ex)
            {
                pr.Message = "<b>Error:</b> " + ex.Message;
                pr.Successful = false;

            }

            return PartialView("_InstallLoading", pr);
        }
        /// <summary>
        /// The source list holds ManagementPackClass items rather than EnterpriseManagementObject
        /// items. The result is rendered with _TargetClassesPartial instead of
        /// _TargetObjectsPartial.
        /// </summary>
        public PartialViewResult GetClasses(string classes)
        {
            string[] classarray = null;
            if (classes != null)
            {
                classarray = classes.ToLower().Split(',');
            }
            List<ManagementPackClass> classList = new List<ManagementPackClass>();
            if (SiteGlobal.SCOMAuth)
            {
                WindowsImpersonationContext impersonationContext;
                impersonationContext = ((WindowsIdentity)User.Identity).Impersonate();
                try
                {
                    classList = ScomObjects.GetClasses();
                }
                finally
                {
                    impersonationContext.Undo();
                }

            }
            else
            {
                classList = ScomObjects.GetClasses();
            }
                

            var mmTargetObjects = new MMTargetObjects();
            mmTargetObjects.TypeOfObjects = "Class";
            mmTargetObjects.TargetObjectsList = MMTargetObjects.GetTargetObjects(classList, classarray);
            return PartialView("_TargetClassesPartial", mmTargetObjects);
        }

        /// <summary>
        /// id is passed straight to ScomObjects.GetClassObjects. classarray is never assigned here,
        /// so GetTargetObjects always receives null for the requested names.
        /// </summary>
        public PartialViewResult GetObjectofClass(string id)
        {


            string[] classarray = null;
            List<ScomObjects> scomObjectList = new List<ScomObjects>();
            if (SiteGlobal.SCOMAuth)
            {
                WindowsImpersonationContext impersonationContext;
                impersonationContext = ((WindowsIdentity)User.Identity).Impersonate();
                try
                {
                    scomObjectList = ScomObjects.GetClassObjects(id);
                }
                finally
                {
                    impersonationContext.Undo();
                }

            }
            else
            {
                scomObjectList = ScomObjects.GetClassObjects(id);
            }
                

            var mmTargetObjects = new MMTargetObjects();
            mmTargetObjects.TypeOfObjects = "Objects";
            mmTargetObjects.TargetObjectsList = MMTargetObjects.GetTargetObjects(scomObjectList, classarray);
            return PartialView("_TargetObjectsPartial", mmTargetObjects);
        }

        /// <summary>
        /// When computerName is missing, it is taken from the requesting client. The client address
        /// is reverse-resolved to a host name. If the lookup throws a SocketException, the address
        /// text itself is used. If the request has no address, computerName stays null and is
        /// passed on as null.
        /// </summary>
        public ActionResult InstantMM(string computerName, string min, string mmAction)
        {
            if (Quarovel.CheckLicense().LicenseValid) //blocks all pages if license invalid
            {
                if (Quarovel.CheckLicense().LicenseType == "Full" || Quarovel.CheckLicense().LicenseType == "MMNew") //doesnt block view if license type is valid
                {
                    {
                        string CurrentUser = User.Identity.Name.ToLower();
                        if (SiteGlobal.LicensedUsers.ToLower().Contains(CurrentUser))//check active directory username if LicensedUsers contains this
                        {
                            if (computerName == null)
                            {
                                string ip = Request.UserHostAddress;
                                if (ip != null)
                                {
                                    try
                                    {
                                        computerName = Dns.GetHostEntry(ip).HostName;
                                    }
                                    catch (System.Net.Sockets.SocketException)
                                    {
                                        computerName = ip;
                                    }
                                }


                            }

                            ProcessResult processResult = new ProcessResult();
                            try
                            {
                                // min and mmAction are passed on exactly as received from the
                                // request, with no parsing here.
                                processResult = MMSchedule.StartInstantMM(computerName, min, mmAction);
                                
                                // The log entry is written only when StartInstantMM returns
                                // without throwing.
                                Core.CreateEventLog("SCOM Instant Maintenance Mode on \"" + computerName + "\" created by " + User.Identity.Name, 135);
                            }
                            catch (Exception)
                            {
                                // Any exception, from StartInstantMM or from logging, produces the
                                // same not-found-or-no-access message. computerName is
                                // HTML-encoded because the message wraps it in markup and the name
                                // can come from the query string.
                                processResult.Message = "<b>Error: " + HttpUtility.HtmlEncode(computerName) + "</b> not found in SCOM or User does not have access in SCOM";
                                processResult.cssClass = "alert-danger";
                            }

                            // Set after the try/catch, so both successful and failed results carry
                            // the name actually used, including one resolved from the client.
                            processResult.MMComputerName = computerName;


                            return View(processResult);
                        }//if not redirect to add user page
                        else
                        {
                            return RedirectToAction("AddUser", "User", new { UsertoAdd = CurrentUser });
                        }

                    }
                
                
                }
                else if (Quarovel.CheckLicense().LicenseType == "Trial" || Quarovel.CheckLicense().LicenseType == "MMOld")
                {
                    // Same client-name resolution as the "Full" branch, without the user-list
                    // check.
                    if (computerName == null)
                    {
                        string ip = Request.UserHostAddress;
                        if (ip != null)
                        {
                            try
                            {
                                computerName = Dns.GetHostEntry(ip).HostName;
                            }
                            catch (System.Net.Sockets.SocketException)
                            {
                                computerName = ip;
                            }
                        }


                    }

                    ProcessResult processResult = new ProcessResult();
                    try
                    {
                        processResult = MMSchedule.StartInstantMM(computerName, min, mmAction);
                        
                        Core.CreateEventLog("SCOM Instant Maintenance Mode on \"" + computerName + "\" created by " + User.Identity.Name, 135);
                    }
                    catch (Exception)
                    {
                        processResult.Message = "<b>Error: " + HttpUtility.HtmlEncode(computerName) + "</b> not found in SCOM or User does not have access in SCOM";
                        processResult.cssClass = "alert-danger";
                    }


                    processResult.MMComputerName = computerName;

                    return View(processResult);
                }
            }
            return View("LicenseExpired");
        }

        /// <summary>
        /// Uses the same license and user gate as the other pages. The schedule list is loaded
        /// separately through GetManageSchedules.
        /// </summary>
        [HttpGet]
        public ActionResult Manage()
        {
            if (Quarovel.CheckLicense().LicenseValid) //blocks all pages if license invalid
            {
                if (Quarovel.CheckLicense().LicenseType == "Full" || Quarovel.CheckLicense().LicenseType == "MMNew") //doesnt block view if license type is valid
                {
                    string CurrentUser = User.Identity.Name.ToLower();
                    if (SiteGlobal.LicensedUsers.ToLower().Contains(CurrentUser))//check active directory username if LicensedUsers contains this
                    {
                        return View();
                    }//if not redirect to add user page
                    else
                    {
                        return RedirectToAction("AddUser", "User", new { UsertoAdd = CurrentUser });
                    }
                }
                else if (Quarovel.CheckLicense().LicenseType == "Trial" || Quarovel.CheckLicense().LicenseType == "MMOld")
                {
                    return View();
                }
            }
            return View("LicenseExpired");


        }

        /// <summary>
        /// A SiteGlobal.MaintenanceMode of exactly "2016" routes to ModifySchedule. Any other
        /// value, including null, routes to ModifyScheduleMM. Logging follows either path, and
        /// failures are reported through the same _InstallLoading partial.
        /// </summary>
        [HttpPost]
        public ActionResult Manage(string ObjectID, string MMAction)
        {
            ProcessResult processResult = new ProcessResult();
            try
            {
                if (SiteGlobal.MaintenanceMode == "2016")
                {
                    processResult = MMSchedule.ModifySchedule(ObjectID, MMAction);
                }
                else 
                {
                    processResult = MMSchedule.ModifyScheduleMM(ObjectID, MMAction);
                }
                Core.CreateEventLog("SCOM Managed Maintenance for Schedule \"" + ObjectID + "\" edited by " + User.Identity.Name, 144);
            }
            catch (Exception ex)
            {
                processResult.Message = "<b>Error:</b> " + ex.Message;
                processResult.Successful = false;
            }
            return PartialView("_InstallLoading", processResult);
        }

        /// <summary>
        /// Uses the same "2016" switch as Manage. Both branches feed the same
        /// _ManageSchedulesPartial view with SelectListItem lists.
        /// </summary>
        public PartialViewResult GetManageSchedules()
        {
            if (SiteGlobal.MaintenanceMode == "2016")
            {
                List<SelectListItem> listofSchedules = MMSchedule.GetMMSchedulesList();
                return PartialView("_ManageSchedulesPartial", listofSchedules);
            }
            else
            {
                List<SelectListItem> listofSchedules = MMSchedule.GetMMSchedulesListMM();
                return PartialView("_ManageSchedulesPartial", listofSchedules);
            }
        }

        /// <summary>
        /// In "2016" mode, one schedule is fetched directly by id. Otherwise every schedule is
        /// loaded and id is compared against ScheduleName.
        /// </summary>
        public PartialViewResult GetManageofClass(string id)
        {
            if (SiteGlobal.MaintenanceMode == "2016")
            {
                MMSchedule MMSchedule = MMSchedule.GetOneMMSchedule(id);
                return PartialView("_ManagePartial", MMSchedule);
            }
            else
            {
                List<MMSchedule> scomObjectList = MMSchedule.GetMMSchedulesMM();
                MMSchedule MM = new MMSchedule();
                // The loop has no break, so if two schedules share a name, the last one wins. If
                // none match, the blank MMSchedule created above is rendered.
                foreach (MMSchedule oneMM in scomObjectList)
                {
                    if (oneMM.ScheduleName == id)
                    {
                        MM = oneMM;
                    }
                }
                return PartialView("_ManagePartial", MM);
            }
        }

    }
}
