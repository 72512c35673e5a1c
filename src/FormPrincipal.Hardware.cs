using System;
using System.Management;
using System.Security.Cryptography;
using System.Text;

namespace RalnoRo
{
    public partial class FormPrincipal
    {
        /// <summary>
        /// UUID SMBIOS del equipo (WMI). Donde WMI no responde, un GUID estable derivado del nombre del equipo.
        /// </summary>
        private string GetHardwareUUID()
        {
            try
            {
                using (ManagementObjectSearcher buscador = new ManagementObjectSearcher("SELECT UUID FROM Win32_ComputerSystemProduct"))
                    foreach (ManagementBaseObject producto in buscador.Get())
                    {
                        string uuid = producto["UUID"]?.ToString();
                        if (!string.IsNullOrWhiteSpace(uuid)) return uuid;
                    }
            }
            catch { }
            using (MD5 md5 = MD5.Create())
                return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName))).ToString().ToUpper();
        }
    }
}
