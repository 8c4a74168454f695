using Microsoft.AppCenter;
using Microsoft.AppCenter.Crashes;
using Microsoft.AppCenter.Analytics;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;

namespace FensaZo.Shared.BL
{
    /// <summary>
    /// Central logging: errors and exceptions are reported to App Center Crashes, and usage events
    /// go to App Center Analytics with device, user and session details.
    /// </summary>
    public static class Logger
    {
        const string TAG = "vendor.bradelin";
        /// <summary>
        /// Volatile so a level set on one thread is seen by the others without locking.
        /// </summary>
        private volatile static LogSeverity _logLevel = LogSeverity.Error;

        public static Data g { get { return Data.Instance; } }

        public static LogSeverity LogLevel
        {
            get
            {
                return _logLevel;
            }
            set
            {
                _logLevel = value;
            }
        }
                
        public static void Log(LogSeverity severity, string message, Exception ex = null, [CallerFilePath] string sourceFile = null, [CallerMemberName] string method = null)
        {
            string logMethod = Util.GetMethodName(sourceFile, method);
            SaveLog(logMethod, severity, message, ex);
        }

        /// <summary>
        /// Debug trace of the calling method; without a message it marks the method's start.
        /// </summary>
        public static void Log(string message = null, [CallerFilePath] string sourceFile = null, [CallerMemberName] string method = null)
        {
            Log(LogSeverity.Debug, message ?? "Start", null, sourceFile, method);
        }

        /// <summary>
        /// Marks a point of the calling method by its category ("Finish").
        /// </summary>
        public static void Log(LogSeverity severity, Category category, [CallerFilePath] string sourceFile = null, [CallerMemberName] string method = null)
        {
            Log(severity, category.ToString(), null, sourceFile, method);
        }

        public static void LogError(Exception ex, [CallerFilePath] string sourceFile = null, [CallerMemberName] string method = null)
        {
            Log(LogSeverity.Error, ex.Message, ex, sourceFile, method);
        }

        /// <summary>
        /// Calls to this method, including evaluation of their arguments, are removed from builds
        /// without the DEBUG symbol.
        /// </summary>
        [Conditional("DEBUG")]
        public static void Debug(string message, Exception ex = null, [CallerFilePath] string sourceFile = null, [CallerMemberName] string method = null)
        {
            Log(LogSeverity.Debug, message, ex, sourceFile, method);
        }

        /// <summary>
        /// Log Property changes in a ViewModel
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="value">Property value</param>
        /// <param name="hasChanged">has it changed?</param>
        /// <param name="sourceFile">Source file</param>
        /// <param name="propertyName">Property name</param>
        public static void LogPropertyChanged<T>(T value, bool hasChanged, [CallerFilePath] string sourceFile = null, [CallerMemberName] string propertyName = null)
        {
            if (hasChanged)
            {
                string logMethod = Util.GetMethodName(sourceFile, propertyName);
            }
        }

        /// <summary>
        /// Use this function to log stuff without type ex (exception) and an option lineNumber param
        /// </summary>
        /// <param name="method">Method name</param>
        /// <param name="severity">Severity of this log</param>
        /// <param name="message">Log message (can contain {0} format tokens which will get replaced with args)</param>
        /// <param name="args">Optional arguments if format tokens are used in message</param>
        public static void Log(string method, LogSeverity severity, string message, params object[] args)
        {
            // Format is applied only when arguments are given, so a message that contains braces
            // but has no arguments is not passed to string.Format and cannot throw.
            message = args == null || args.Count() == 0 ? message : string.Format(message, args);
            SaveLog(method, severity, message, null);
        }

        public static void Log(string method, LogSeverity severity, Exception ex)
        {
            // ex must not be null; its Message becomes the log text.
            SaveLog(method, severity, ex.Message, ex);
        }

        public static void Log(string method, LogSeverity severity, string message, Exception ex)
        {
            SaveLog(method, severity, message, ex);
        }

        public static double LogTimeTaken(DateTime lastTime, string message = null, [CallerFilePath] string sourceFile = null, [CallerMemberName] string method = null)
        {
            // Uses local time on both sides; a clock change between lastTime and now skews the
            // result.
            var timeTakenMS = (DateTime.Now - lastTime).TotalMilliseconds;
            string logMethod = Util.GetMethodName(sourceFile, method);
            if (message == null) message = method;
            // Milliseconds are shown as seconds with three decimals, for example 1234.5 ms prints
            // "1.235s".
            Log(logMethod, LogSeverity.Info, string.Format("Time taken: {0:f3}s: {1}", timeTakenMS / 1000.0, message));
            return timeTakenMS;
        }

        public static void LogTimeTakenForApiCalls(double totalApiCallTime, string message = null, [CallerFilePath] string sourceFile = null, [CallerMemberName] string method = null)
        {
            string logMethod = Util.GetMethodName(sourceFile, method);
            // The message parameter is not part of the output; only the total is logged.
            Log(logMethod, LogSeverity.Info, string.Format("TIME_API_CALLS: {0:f3}s", totalApiCallTime / 1000.0));
        }

        public static void LogTimeTaken(double totalTime, string message = null, [CallerFilePath] string sourceFile = null, [CallerMemberName] string method = null)
        {
            string logMethod = Util.GetMethodName(sourceFile, method);
            Log(logMethod, LogSeverity.Info, string.Format("Time taken: {0:f3}s: {1}", totalTime / 1000.0, message));
        }
                
        /// <summary>
        /// Report errors and exceptions to AppCenter
        /// </summary>
        /// <param name="severity"></param>
        /// <param name="message"></param>
        private static void SaveLog(string method, LogSeverity severity, string message, Exception ex)
        {
            // Only Error and Exception severities are reported to App Center; lower severities are
            // only formatted locally.
            if (severity == LogSeverity.Error || severity == LogSeverity.Exception)
            {
                XamarinInsightsReport(method, severity, message, ex);
            }

            try
            {
                var dateTime = DateTime.Now;

                string shortMessage = string.Format("{0:HH:mm:ss.fff} {1,-8} {2,-40} {3}", dateTime, severity.ToString(), method, message);
            }
            catch (Exception ex1)
            {
                string sqlMessage = string.Format("{0} | {1}", message, ex == null ? null : ex.ToString());

                string logMessage = string.Format("{0:HH:mm:ss.fff} {1,-8} {2,-40} {3}", DateTime.Now, severity, method, sqlMessage);
                sqlMessage = string.Format("Not able to log to DB: {0} | {1}", ex1.Message, ex1.ToString());
                logMessage = string.Format("{0:HH:mm:ss.fff} {1,-8} {2,-40} {3}", DateTime.Now, LogSeverity.Error, "Logger.SaveLog", sqlMessage);
                // A failure while formatting the log line is itself reported, so it is not lost
                // silently.
                Crashes.TrackError(ex1);
            }
        }

        /// <summary>
        /// Send log error to AppCenter Crashes
        /// </summary>
        /// <param name="method"></param>
        /// <param name="severity"></param>
        /// <param name="message"></param>
        /// <param name="ex"></param>
        private static void XamarinInsightsReport(string method, LogSeverity severity, string message, Exception ex = null)
        {
            // Crash reports are grouped by the exception message, so the message is rebuilt to
            // hold method and text, making everything visible in the list view.
            Exception reportEx = ex;

            var username = "not-logged-in";
            // Null-conditional here only; the later g.Device and g.Settings accesses assume g
            // itself is not null.
            if (g?.CurrentUser != null) username = g.CurrentUser.UserName;

            var deviceTime = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff}", DateTime.Now.ToUniversalTime());
            string deviceId = null;
            if (g.Device != null)
                deviceId = g.Device.DeviceID;
            
            // Create error message with full error data and set it to the exception message
            // otherwise exception detail only would show in the individual error details view
            // this way all error data can be seen in one view when looking at the "List"
            var errMessage = string.Concat(method, ": ", message);
            if (reportEx == null)
            {
                // Without an exception, a synthetic one carries the message so it can still be
                // sent to Crashes.
                reportEx = new Exception(errMessage);
            }
            else
            {
                // Log inner exception instead, so it shows up better in the exception list
                if (reportEx.InnerException != null)
                {
                    reportEx = reportEx.InnerException;
                    errMessage = string.Concat(errMessage, ": ", reportEx.Message);
                }
                // The original (or its inner) exception is kept as the inner exception so its
                // stack trace is still reported.
                reportEx = new Exception(errMessage, reportEx);
            }

            Dictionary<string, string> custom = new Dictionary<string, string>{
                { "deviceModel.deviceID", g.Device?.Model + "." + deviceId },
                { "deviceTime", deviceTime },
                { "supportCode", g.SupportCode },
            };

            if (g.CurrentUser != null)
            {
                custom.Add("user", g.CurrentUser.UserName);
                custom.Add("lastLogin", g.CurrentUser.LoginTime.ToUniversalTime().ToString());
            }

            if (g.Settings != null)
            {
                custom.Add("lastSuccessfulSync", g.Settings.LastSyncDate.ToUniversalTime().ToString());
                custom.Add("tokenExpiryTime", g.Settings.AuthTokenExpiryTime.ToUniversalTime().ToString());
                custom.Add("tokenNextRefreshTime", g.Settings.AuthTokenNextRefreshTime.ToUniversalTime().ToString());
                // MaxIdleTime is in seconds; integer division drops the remainder, for example 900
                // gives "15 min" and 90 gives "1 min".
                custom.Add("sessionTimeout", string.Format("{0} min", g.Settings.MaxIdleTime / 60));
            }

            Crashes.TrackError(reportEx, custom);
        }
        /// <summary>
        /// Track event
        /// </summary>
        /// <param name="trackName"></param>
        /// <param name="properties"></param>
        private static void XamarinInsightsTrack(string trackName, Dictionary<string, string> properties)
        {
            // Get all keys that have null values so we'll remove them (will send incorrectly otherwise)
            // so we end up with only keys that have non-null values
            var emptyProps = properties.Where(o => o.Value == null).ToList();
            foreach (var prop in emptyProps)
            {
                properties.Remove(prop.Key);
            }

            Analytics.TrackEvent(trackName, properties);
        }

        /// <summary>
        /// Sends the result as a single "result" property and passes the caller through explicitly,
        /// so the name shown is that of this method's caller.
        /// </summary>
        public static void Track(string trackName, string result, [CallerFilePath] string sourceFile = null, [CallerMemberName] string method = null)
        {
            string caller = Util.GetMethodName(sourceFile, method);
            Track(trackName, new NameValue("result", result), caller: caller);
        }

        /// <summary>
        /// Each name may appear only once: a duplicate name among nv1 to nv5, or one equal to an
        /// "x-" key, makes Dictionary.Add throw.
        /// </summary>
        public static void Track(string eventName, NameValue nv1 = null, NameValue nv2 = null, NameValue nv3 = null, NameValue nv4 = null, NameValue nv5 = null, DateTime? startTime = null, double timeApiCalls = 0, string caller = null, string step = null, [CallerFilePath] string sourceFile = null, [CallerMemberName] string method = null)
        {
            var properties = new Dictionary<string, string>();
            // Null values are replaced by "<null>" so the property still shows up instead of being
            // dropped before sending.
            if (nv1 != null) properties.Add(nv1.name, nv1.value ?? "<null>");
            if (nv2 != null) properties.Add(nv2.name, nv2.value ?? "<null>");
            if (nv3 != null) properties.Add(nv3.name, nv3.value ?? "<null>");
            if (nv4 != null) properties.Add(nv4.name, nv4.value ?? "<null>");
            if (nv5 != null) properties.Add(nv5.name, nv5.value ?? "<null>");
            if (startTime != null)
            {
                var timeTaken = (DateTime.Now - startTime.Value).TotalSeconds;
                // Whole seconds and milliseconds, both rounded, for example 2.3456 s gives "2" and
                // "2346".
                properties.Add("x-timeTaken", string.Format("{0:0}", timeTaken));
                properties.Add("x-timeTaken-ms", string.Format("{0:0}", timeTaken * 1000));
            }
            if (timeApiCalls > 0)
            {
                properties.Add("x-timeTakenApiCalls-ms", string.Format("{0:0}", timeApiCalls));
                // timeApiCalls is in milliseconds; 1500 gives "1500" ms and "2" seconds after
                // rounding.
                properties.Add("x-timeTakenApiCalls", string.Format("{0:0}", timeApiCalls / 1000));
            }
            if (caller == null)
                caller = Util.GetMethodName(sourceFile, method);
            properties.Add("x-caller", caller);
            if (step != null)
                properties.Add("x-step", step);
            // The device and user values added here may be null; XamarinInsightsTrack strips null
            // values before sending.
            if (g.Device != null)
            {
                properties.Add("x-deviceModel", g.Device.Model);
                properties.Add("x-deviceID", g.Device.DeviceID);
                properties.Add("x-appVersion", g.Device.AppVersion);
                properties.Add("x-osVersion", g.Device.OsVersion);
            }
            if (g.CurrentUser != null)
            {
                properties.Add("x-user", g.CurrentUser.UserName);
                properties.Add("x-companyName", g.CurrentUser.CompanyName);
                properties.Add("x-marketCountry", g.CurrentUser.MarketCountry);
            }
            // Properties are built even in the background but are only sent while the app is in
            // the foreground.
            if (g.IsAppInForeground) // don't track anything when app is in the background, even for awake reg which is intended for top priority items like signature, etc
            {
                XamarinInsightsTrack(eventName, properties);
            }
        }

        public static void SetAppCenterProperty(string property, string value)
        {
            CustomProperties customProperties = new CustomProperties();
            customProperties.Set(property, value);
            AppCenter.SetCustomProperties(customProperties);
        }

        /// <summary>
        /// Sets AppCenter.SetEnabledAsync to false to prevent logging internal dev/testing
        /// usage. On staging, preprod and local environments, users with @vendor.example and
        /// @mailinator.com emails are not logged.
        /// </summary>
        /// <param name="username">Username (only used when on staging environment)</param>
        public static void AnalyticsSetEnabled(string username)
        {
            bool enableAnalytics = true;
            // Production always has analytics enabled; on the other listed environments internal
            // users are excluded.
            if ((g.Settings.Environment == Environments.STAGING || g.Settings.Environment == Environments.PREPROD || g.Settings.Environment == Environments.LOCAL) && IsInternalUser(username))
            {
                enableAnalytics = false;
            }
            Log(LogSeverity.Debug, string.Format("AnalyticsSetEnabled enabled: {0}", enableAnalytics));
            // Not awaited, so the change may not have taken effect when this method returns.
            AppCenter.SetEnabledAsync(enableAnalytics);
        }


        /// <summary>
        /// Is email indicating an internal user
        /// </summary>
        /// <param name="username"></param>
        /// <returns></returns>
        private static bool IsInternalUser(string username)
        {
            // username must not be null; the match is case-sensitive, so addresses in other letter
            // cases are not treated as internal.
            return username.Contains("@mailinator.com") || username.Contains("@vendor.example");
        }

        public static async Task<bool> GetIsAnalyticsEnabledAsync()
        {
            return await AppCenter.IsEnabledAsync();
        }
    }
}
