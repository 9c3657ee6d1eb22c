/*
 * Gets the current Windows identity name, or Environment.UserDomainName when that lookup throws,
 * for example off Windows.
 */
using System;
using System.Security.Principal;

namespace EvleRio.Network.Helpers
{
    public static class ComputerAndUserInfo
    {
        #region Public Methods

        public static string GetUserName()
        {
            try
            {
                return WindowsIdentity.GetCurrent().Name;
            }
            catch
            {
                return Environment.UserDomainName;
            }
        }

        #endregion
    }
}
