// Stand-in for Mono.Android's Android.Hardware.Camera (the legacy camera API). There is one camera;
// what its lens sees is an image file the host names in Camera.PictureFile (the device's `camera
// FILE`). Callbacks arrive on the main looper, as on Android.
using System;
using System.Collections.Generic;
using System.IO;
using Android.Graphics;
using Android.OS;

namespace Android.Hardware
{
    public class Camera : Java.Lang.Object
    {
        public interface IAutoFocusCallback
        {
            void OnAutoFocus(bool success, Camera camera);
        }

        public interface IPictureCallback
        {
            void OnPictureTaken(byte[] data, Camera camera);
        }

        public interface IShutterCallback
        {
            void OnShutter();
        }

        public class Size : Java.Lang.Object
        {
            public Size(int width, int height)
            {
                Width = width;
                Height = height;
            }

            public int Width { get; }
            public int Height { get; }
        }

        public class Parameters : Java.Lang.Object
        {
            public IList<Size> SupportedPictureSizes { get; internal set; }

            public Size PictureSize { get; internal set; }

            public void SetPictureSize(int width, int height)
            {
                PictureSize = new Size(width, height);
            }

            internal Parameters Copy()
            {
                return new Parameters { SupportedPictureSizes = SupportedPictureSizes, PictureSize = PictureSize };
            }
        }

        private static readonly object gate = new object();
        private static Camera held;

        private readonly Handler handler = new Handler(Looper.MainLooper);
        private Parameters parameters;
        private bool released;

        private Camera()
        {
            var sizes = new List<Size> { new Size(640, 480), new Size(1280, 960), new Size(2592, 1944) };
            parameters = new Parameters { SupportedPictureSizes = sizes.AsReadOnly(), PictureSize = sizes[sizes.Count - 1] };
        }

        /// <summary>The image file the camera sees; null when nothing is in front of it.</summary>
        public static string PictureFile { get; set; }

        public bool IsPreviewing { get; private set; }

        public int DisplayOrientation { get; private set; }

        public static Camera Open()
        {
            lock (gate)
            {
                if (held != null)
                {
                    throw new Java.Lang.RuntimeException("Fail to connect to camera service");
                }
                held = new Camera();
                return held;
            }
        }

        public void Release()
        {
            lock (gate)
            {
                IsPreviewing = false;
                released = true;
                if (held == this)
                {
                    held = null;
                }
            }
        }

        public void SetPreviewTexture(SurfaceTexture surfaceTexture)
        {
            // The texture is ignored here; on Android it is the surface that the preview frames
            // are drawn into.
            CheckOpen();
        }

        public void StartPreview()
        {
            CheckOpen();
            IsPreviewing = true;
        }

        public void StopPreview()
        {
            IsPreviewing = false;
        }

        public Parameters GetParameters()
        {
            CheckOpen();
            return parameters.Copy();
        }

        public void SetParameters(Parameters p)
        {
            CheckOpen();
            // Any picture size is accepted here, even one missing from SupportedPictureSizes;
            // Android's setParameters throws a RuntimeException for values the camera rejects.
            parameters = p.Copy();
        }

        public void SetDisplayOrientation(int degrees)
        {
            DisplayOrientation = degrees;
        }

        public void AutoFocus(IAutoFocusCallback cb)
        {
            CheckOpen();
            if (!IsPreviewing)
            {
                throw new Java.Lang.RuntimeException("autoFocus failed");
            }
            // Focus always succeeds in this stub; on Android the callback can report false when
            // the lens fails to focus.
            handler.Post(() => cb.OnAutoFocus(true, this));
        }

        /// <summary>Takes the picture the lens sees (PictureFile); the preview stops, as on Android.</summary>
        public void TakePicture(IShutterCallback shutter, IPictureCallback raw, IPictureCallback jpeg)
        {
            CheckOpen();
            string file = PictureFile;
            if (!IsPreviewing || file == null || !File.Exists(file))
            {
                throw new Java.Lang.RuntimeException("takePicture failed");
            }
            byte[] data = File.ReadAllBytes(file);
            IsPreviewing = false;
            handler.Post(() =>
            {
                shutter?.OnShutter();
                raw?.OnPictureTaken(null, this);
                jpeg?.OnPictureTaken(data, this);
            });
        }

        private void CheckOpen()
        {
            if (released)
            {
                throw new Java.Lang.RuntimeException("Camera is being used after Camera.release() was called");
            }
        }
    }
}
