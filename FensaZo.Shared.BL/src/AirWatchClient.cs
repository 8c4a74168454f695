/*
 * Pushes a generated friendly name for the current device to the device-management API and
 * remembers the last name the API accepted. SaveDeviceName builds the name with GetDeviceName and
 * compares it with the stored settings value. Only on a Zebra device with a changed name does it
 * send a PUT through Post, which adds the tenant and authorization headers. A successful reply
 * updates and saves the settings, while failures are logged and tracked by kind.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace FensaZo.Shared.BL
{
    public static class AirWatchClient
    {
        public static Data g { get { return Data.Instance; } }

        public static string ApiHostURL { get { return "https://mdm-tenant.example/api/mdm/devices"; } }

        public static string TenantCode { get { return "<TENANT_CODE>"; } }

        public static string AuthToken { get { return "Basic <AUTH_TOKEN>"; } }
                
        /// <summary>
        /// When nothing is sent, because the device is not a Zebra or the name is unchanged, the
        /// freshly constructed response is returned untouched.
        /// </summary>
        public static async Task<ServiceResponse> SaveDeviceName()
        {
            ServiceResponse response = new ServiceResponse();

            string newDeviceName = GetDeviceName();
            if (g.Device.IsZebraDevice && newDeviceName != g.Settings.AirWatchDeviceName)
            {
                var json = JsonConvert.SerializeObject(new { DeviceFriendlyName = newDeviceName });
                // The device is addressed by its serial number path segment using DeviceID.
                string url = ApiHostURL + "/serialnumber/" + g.Device.DeviceID + "/editdevice";
                response = await Post(url, json, Method.PUT, false);
                if (response.IsSuccess)
                {
                    // Settings change only after success, so after a failure the names still
                    // differ and the next call sends the update again.
                    g.Settings.AirWatchDeviceName = newDeviceName;
                    g.SaveSettings();
                    Logger.Track("AirWatch.UpdateName", NameValue.Name(newDeviceName));
                }
                else
                {
                    Logger.Log(LogSeverity.Error, "ERR_AIRWATCH_UPDATE_NAME: " + response.StatusCodeString + ": " + response.ErrorMessage + ": " + response.Data);
                    if (response.IsUnauthorized)
                    {
                        Logger.Track("AirWatch.Error.Unauthorized", NameValue.Message(response.ErrorMessage));
                    }
                    else if (!response.IsTimeout) //ignore timeout errors
                    {
                        // Timeouts reach only the error log above, while other non-authorization
                        // failures are also tracked with their status code.
                        Logger.Track("AirWatch.Error", NameValue.Response(response.StatusCode), NameValue.Message(response.ErrorMessage));
                    }
                }
            }

            return response;
        }

        private static string GetDeviceName()
        {
            var device = g.Device;
            var user = g.CurrentUser;
            var companyName = user.CompanyName;
            var abbrevationOwnerAccount = "A";
            // Parts are joined by hyphens in a fixed order: A, market country, short device ID,
            // then the company name with non-alphanumerics removed.
            string deviceName = string.Format("{0}-{1}-{2}-{3}", abbrevationOwnerAccount, user.MarketCountry, device.ShortDeviceID, Util.RemoveNonAlphaNumeric(companyName));
            // Truncation happens before the comparison in SaveDeviceName, so the saved name is the
            // truncated one.
            deviceName = Util.Left(deviceName, 50, false); //only max 50 characters allowed
            return deviceName;
        }
        
        private static async Task<ServiceResponse> Post(string url, string body, Method method = Method.POST, bool doRetry = true, Timeout timeout = Timeout.DEFAULT)
        {
            Dictionary<string, string> headers = new Dictionary<string, string>();
            headers.Add("aw-tenant-code", TenantCode);
            headers.Add("Authorization", AuthToken);
            ServiceResponse response = await ServiceHelper.PostWithRetry(url, body, method, ServiceHelper.DataType.JSON, doRetry, timeout, headers);
            return response;
        }
    }
}
