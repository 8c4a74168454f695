using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Android.OS;
using AndroidDevice;
using FensaZo.Shared.BL;
using FensaZo.Shared.UI;
using Xamarin.Forms;
using Xunit;
using ZXing;
using ZXing.Common;
using static FensaZo.Tests.TestApp;

namespace FensaZo.Tests
{
    /// <summary>
    /// Camera scanning and scan routing on the stand-in device: the tracking field's camera button
    /// opens ScanPage, the camera sees a PNG (made here with ZXing.Net's writer) and the result goes
    /// back to the workflow that opened it; a hardware scan reaches the page on top.
    /// </summary>
    [Collection("App")]
    public class CameraTests
    {
        private static Data g => Data.Instance;

        private static void OnDevice(Action<Handheld> body)
        {
            var context = SynchronizationContext.Current;
            var user = g.CurrentUser;
            var command = g.BarcodeScannedCommand;
            try
            {
                TestApp.Init();
                Looper.PrepareMainLooper();
                var device = Handheld.Launch();
                try
                {
                    // a clerk who may receive: the workflow page gets its Receive and Edit layouts
                    g.CurrentUser = new User { UserName = "anna.clerk@northwind.example", HasBasicReceive = true };
                    g.Layouts = null;
                    g.CurrentAssetGroup.Clear();
                    // a scan of an earlier test may still be answered on this launch
                    device.WaitIdle();
                    CloseDialogs(device);
                    body(device);
                }
                finally
                {
                    CloseDialogs(device);
                    device.Shutdown();
                }
            }
            finally
            {
                g.CurrentUser = user;
                g.Layouts = null;
                g.BarcodeScannedCommand = command;
                SynchronizationContext.SetSynchronizationContext(context);
            }
        }

        /// <summary>Dialogs outlive the device: those the scans opened are closed.</summary>
        private static void CloseDialogs(Handheld device)
        {
            for (var i = 0; i < 5 && device.Screen().Contains("\ndialog ("); i++)
                Run(device, "back");
        }

        private static WorkflowPage Open(Handheld device, WorkFlowType workflowType)
        {
            var page = new WorkflowPage(CollectionType.PACKAGE, workflowType);
            Application.Current.MainPage.Navigation.PushAsync(page);
            device.WaitIdle();
            return page;
        }

        private static Page Top => Application.Current.MainPage.Navigation.NavigationStack.Last();

        [Fact]
        public void CameraScanFromTrackingFieldGoesBackToItsWorkflow()
        {
            OnDevice(device =>
            {
                var page = Open(device, WorkFlowType.RECEIVE);
                var tapped = Run(device, "tap buttonScan");
                Assert.True(Top is ScanPage, tapped);

                // a picture without a barcode: the camera goes on scanning and nothing is handed on
                var blank = Run(device, "camera " + Png(null));
                Assert.StartsWith("camera: no barcode found", blank);
                Assert.IsType<ScanPage>(Top);
                Assert.Null(g.LastScanResult);

                var screen = Run(device, "camera " + Png("1Z12345E0205271688"));

                Assert.StartsWith("camera: read CODE_128 1Z12345E0205271688", screen);
                Assert.Same(page, Top);
                // WorkflowPage.OnAppearing took the result and handed it to ProcessScanResult,
                // which found the tracking field to scan into
                Assert.Null(g.LastScanResult);
                Assert.Equal("1Z12345E0205271688", g.ScanResult.Text);
                Assert.Contains("labelToast \"Successful Scan\"", screen);
                device.WaitIdle();
                Assert.Contains("#tracking_number \"1Z12345E0205271688\"", device.Screen());
            });
        }

        [Fact]
        public void HardwareScanRunsTheCommandOfThePageOnTop()
        {
            OnDevice(device =>
            {
                // two Receive workflows (Receive looks nothing up on the server), one over the other
                var below = Open(device, WorkFlowType.RECEIVE);
                var top = Open(device, WorkFlowType.RECEIVE);
                Assert.Same(((WorkflowViewModel)top.BindingContext).BarcodeScannedCommand, g.BarcodeScannedCommand);

                Handheld.SendScan(device.Activity, "123456789036");
                device.WaitIdle();
                Assert.Contains("labelToast \"Successful Scan\"", device.Screen());

                // back on the page below, it takes the scanner again
                CloseDialogs(device);
                Application.Current.MainPage.Navigation.PopAsync();
                device.WaitIdle();
                Assert.Same(below, Top);
                Assert.DoesNotContain("Successful Scan", device.Screen());
                Assert.Same(((WorkflowViewModel)below.BindingContext).BarcodeScannedCommand, g.BarcodeScannedCommand);

                Handheld.SendScan(device.Activity, "123456789029");
                device.WaitIdle();
                Assert.Contains("labelToast \"Successful Scan\"", device.Screen());
            });
        }

        /// <summary>A PNG of a Code 128 barcode of the text (null: a blank picture), in a temp file.</summary>
        private static string Png(string text)
        {
            int width = 400, height = 160;
            var gray = Enumerable.Repeat((byte)255, width * height).ToArray();
            if (text != null)
            {
                var writer = new BarcodeWriterPixelData
                {
                    Format = BarcodeFormat.CODE_128,
                    Options = new EncodingOptions { Width = width, Height = height, Margin = 20 }
                };
                var pixels = writer.Write(text);
                width = pixels.Width;
                height = pixels.Height;
                gray = new byte[width * height];
                for (var i = 0; i < gray.Length; i++)
                    gray[i] = pixels.Pixels[i * 4];
            }

            var file = Path.Combine(TestApp.DataFolder, "camera-" + Guid.NewGuid().ToString("N") + ".png");
            File.WriteAllBytes(file, TestApp.Png(width, height, gray));
            return file;
        }
    }
}
