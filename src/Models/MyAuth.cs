/*
 * Reports whether a principal holds the role named by SiteGlobal.AdminGroup; passing a null
 * principal throws.
 */
using System;
using System.Web;

namespace SelfService.Models {
    public class MyAuth {
        public static Boolean IsMyUserValid(System.Security.Principal.IPrincipal userName) {
            bool i = userName.IsInRole(SiteGlobal.AdminGroup);
            return i;
        }
    }
}
