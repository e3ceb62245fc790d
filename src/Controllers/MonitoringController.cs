using Microsoft.EnterpriseManagement;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;
using SelfService.Models;
using System;
using System.Security.Principal;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;


namespace SelfService.Controllers
{
    /// <summary>
    /// Pages for creating event rules, service and performance monitors, performance rules and
    /// groups. The gate here admits only "Full" (with the user check) and "Trial"; "MMNew" and
    /// "MMOld" get LicenseExpired.
    /// </summary>
    public class MonitoringController : Controller
    {
        // GET Event Rule
        public ActionResult CreateEventRule()
        {
            if (Quarovel.CheckLicense().LicenseValid) //blocks all pages if license invalid
            {
                if (Quarovel.CheckLicense().LicenseType == "Full") //doesnt block view if license type is valid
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
                else if (Quarovel.CheckLicense().LicenseType == "Trial")
                {
                    return View();
                }
            }
            return View("LicenseExpired");
        }

        //Used for Event Rule
        [HttpPost]
        public ActionResult CreateEventRule(EventRule eventRule)
        {
            // As in the other POST actions, the log write is inside the try, so a logging failure
            // turns a created rule into a reported error.
            ProcessResult pr = new ProcessResult();
            try
            {
                pr = EventRule.CreateRule(eventRule);

                //Adds an Event Log Entry on the web server
                Core.CreateEventLog("SCOM Event Rule \"" + eventRule.ApplicationName + "\" created to run on " + eventRule.MpName + " by " + User.Identity.Name, 126);
            }
            catch (Exception ex)
            {
                pr.Message = "<b>Error:</b> " + ex.Message;
                pr.Successful = false;

            }

            return PartialView("_InstallLoading", pr);
        }
        //GET Service Monitor
        public ActionResult CreateServiceMonitor()
        {
            if (Quarovel.CheckLicense().LicenseValid) //blocks all pages if license invalid
            {
                if (Quarovel.CheckLicense().LicenseType == "Full") //doesnt block view if license type is valid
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
                else if (Quarovel.CheckLicense().LicenseType == "Trial")
                {
                    return View();
                }
            }
            return View("LicenseExpired");
        }

        [HttpPost]
        public ActionResult CreateServiceMonitor(ServiceMonitor serviceMonitor)
        {
            ProcessResult pr = new ProcessResult();
            try
            {
                pr = ServiceMonitor.CreateServiceMonitor(serviceMonitor);

                //Adds an Event Log Entry on the web server
                Core.CreateEventLog("SCOM Service Monitor \"" + serviceMonitor.ServiceName + "\" created to run on " + serviceMonitor.MpName + " by " + User.Identity.Name, 127);
            }
            catch (Exception ex)
            {
                pr.Message = "<b>Error:</b> " + ex.Message;
                pr.Successful = false;

            }

            return PartialView("_InstallLoading", pr);
        }

        //GET Perf Monitor
        public ActionResult CreatePerfMonitor()
        {
            if (Quarovel.CheckLicense().LicenseValid) //blocks all pages if license invalid
            {
                if (Quarovel.CheckLicense().LicenseType == "Full") //doesnt block view if license type is valid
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
                else if (Quarovel.CheckLicense().LicenseType == "Trial")
                {
                    return View();
                }
            }
            return View("LicenseExpired");
        }

        [HttpPost]
        public ActionResult CreatePerfMonitor(PerfMonitor perfMonitor)
        {
            ProcessResult pr = new ProcessResult();
            try
            {
                pr = PerfMonitor.CreatePerfMonitor(perfMonitor);

                //Adds an Event Log Entry on the web server
                Core.CreateEventLog("SCOM Performance Monitor \"" + perfMonitor.CounterName + "\" created to run on " + perfMonitor.MpName + " by " + User.Identity.Name, 128);
            }
            catch (Exception ex)
            {
                pr.Message = "<b>Error:</b> " + ex.Message;
                pr.Successful = false;

            }

            return PartialView("_InstallLoading", pr);
        }

        //GET Perf Rule
        public ActionResult CreatePerfRule()
        {
            if (Quarovel.CheckLicense().LicenseValid) //blocks all pages if license invalid
            {
                if (Quarovel.CheckLicense().LicenseType == "Full") //doesnt block view if license type is valid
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
                else if (Quarovel.CheckLicense().LicenseType == "Trial")
                {
                    return View();
                }
            }
            return View("LicenseExpired");
        }

        [HttpPost]
        public ActionResult CreatePerfRule(PerfRule perfRule)
        {
            ProcessResult pr = new ProcessResult();
            try
            {
                pr = PerfRule.CreatePerfRule(perfRule);

                //Adds an Event Log Entry on the web server
                Core.CreateEventLog("SCOM Performance Collection Rule \"" + perfRule.CounterName + "\" created to run on " + perfRule.MpName + " by " + User.Identity.Name, 129);
            }
            catch (Exception ex)
            {
                pr.Message = "<b>Error:</b> " + ex.Message;
                pr.Successful = false;

            }

            return PartialView("_InstallLoading", pr);
        }

        //This loads the Management packs that were created
        public PartialViewResult GetMPs()
        {
            SelectList selectList = MP.GetManagementPacks();
            return PartialView("_GetMPsPartial", selectList);
        }

        //Gets a list of Target Classes in SCOM
        public PartialViewResult GetTargetClasses()
        {
            SelectList selectList = TargetClasses.GetTargetClasses();
            return PartialView("_TargetClassPartial", selectList);
        }

        //GET: Computer Groups
        //This page gets a list of computers and let you pick which ones to put in group, giving it a name
        //This will create a custom Class(group) in SCOM
        public ActionResult CreateGroup()
        {
            if (Quarovel.CheckLicense().LicenseValid) //blocks all pages if license invalid
            {
                if (Quarovel.CheckLicense().LicenseType == "Full") //doesnt block view if license type is valid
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
                else if (Quarovel.CheckLicense().LicenseType == "Trial")
                {
                    return View();
                }
            }
            return View("LicenseExpired");
        }

        //POST: Computer Groups
        //Creates the custom class(Group)
        [HttpPost]
        public ActionResult CreateGroup(Group myGroup)
        {
            ProcessResult pr = new ProcessResult();
            try
            {
                //Creates the management pack for this group
                myGroup.ManagementPack = MP.CreateMyMp(new MP { ManagementPackName = myGroup.GroupName });
                myGroup.MpIdName = myGroup.ManagementPack.Name;
                myGroup.MpName = myGroup.ManagementPack.DisplayName;

                // false builds a new group in the pack just created; EditGroup passes true and
                // reuses an existing pack.
                pr = Group.CreateGroup(myGroup, false); //creates the group

                //Adds an Event Log Entry on the web server
                Core.CreateEventLog("SCOM Group(Class) \"" + myGroup.GroupName + "\" created by " + User.Identity.Name + "\nContaining Computers: " + string.Join(",", myGroup.ComputersForGroup), 129);
            }
            catch (Exception ex)
            {
                pr.Message = "<b>Error:</b> " + ex.Message;
                pr.Successful = false;

            }

            return PartialView("_InstallLoading", pr);
        }

        //GET: Class Groups
        //This page gets a list of Custom SCOM Groups and let you pick which ones (or all (*)) to put in class,
        //This will create a custom Class(group) in SCOM using Class(Criteria)
        public ActionResult EditGroup()
        {
            if (Quarovel.CheckLicense().LicenseValid) //blocks all pages if license invalid
            {
                if (Quarovel.CheckLicense().LicenseType == "Full") //doesnt block view if license type is valid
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
                else if (Quarovel.CheckLicense().LicenseType == "Trial")
                {
                    return View();
                }
            }
            return View("LicenseExpired");
        }

        //POST: Class Groups
        //Creates the custom class(Group)
        [HttpPost]
        public ActionResult EditGroup(Group myGroup)
        {
            ProcessResult pr = new ProcessResult();
            try
            {
                using ManagementGroup mg = new ManagementGroup(SiteGlobal.MSServer);


                //sets all the info need for later function
                if (myGroup.MpName == null)
                {
                    throw new Exception("  No group selected");
                }
                else
                {
                    // Single quotes are doubled so the name stays one literal in the criteria,
                    // e.g. Dev's becomes 'Dev''s'. Indexing [0] throws when no pack matches, and
                    // the catch reports it.
                    ManagementPack managementPack = mg.ManagementPacks.GetManagementPacks(new ManagementPackCriteria("Name = '" + myGroup.MpName.Replace("'", "''") + "'"))[0];
                    myGroup.ManagementPack = managementPack;
                    myGroup.MpIdName = myGroup.ManagementPack.Name;
                    // MpIdName must be taken before MpName is overwritten; the log below shows the
                    // DisplayName.
                    myGroup.MpName = myGroup.ManagementPack.DisplayName;

                    pr = Group.CreateGroup(myGroup, true); //creates the class

                    //Adds an Event Log Entry on the web server
                    Core.CreateEventLog("SCOM Group(Class) \"" + myGroup.MpName + "\" edited by " + User.Identity.Name + "\nContaining Computers: " + string.Join(",", myGroup.ComputersForGroup), 130);
                }


            }
            catch (Exception ex)
            {
                pr.Message = "<b>Error:</b> " + ex.Message;
                pr.Successful = false;
            }

            return PartialView("_InstallLoading", pr);
        }

        /// <summary>
        /// Lists all Windows computers, impersonating the caller when SCOMAuth is set, for the
        /// group picker.
        /// </summary>
        public PartialViewResult GetWindowsComputersDisplayName()
        {
            List<EnterpriseManagementObject> computerList = new List<EnterpriseManagementObject>();
            if (SiteGlobal.SCOMAuth)
            {
                WindowsImpersonationContext impersonationContext;
                impersonationContext = ((WindowsIdentity)User.Identity).Impersonate();
                try
                {
                    computerList = ScomObjects.GetWindowsComputers();
                }
                finally
                {
                    impersonationContext.Undo();
                }

            }
            else
            {
                computerList = ScomObjects.GetWindowsComputers();
            }

            List<SelectListItem> computerItems = new List<SelectListItem>();
            foreach (EnterpriseManagementObject item in computerList)
            {
                computerItems.Add(new SelectListItem { Text = item.DisplayName, Value = item.DisplayName }); //We use the Display name in this specific one as we make class criteria of hostnames
            }

            return PartialView("_TargetComputersPartial", computerItems);
        }

        //Get the computers of the selected custom group
        public PartialViewResult GetSelectedWindowsComputers(string myMP)
        {
            List<EnterpriseManagementObject> computerList = new List<EnterpriseManagementObject>();
            if (SiteGlobal.SCOMAuth)
            {
                WindowsImpersonationContext impersonationContext;
                impersonationContext = ((WindowsIdentity)User.Identity).Impersonate();
                try
                {
                    computerList = ScomObjects.GetWindowsComputers();
                }
                finally
                {
                    impersonationContext.Undo();
                }

            }
            else
            {
                computerList = ScomObjects.GetWindowsComputers();
            }
            

            List<SelectListItem> selectItemList = Group.GetComputersFromDiscovery(myMP, computerList);
            return PartialView("_TargetComputersPartial", selectItemList);
        }

    }
}
