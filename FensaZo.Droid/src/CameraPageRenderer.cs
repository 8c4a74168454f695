/*
 * Hosts a native Android camera view inside a Xamarin.Forms page. When the page is first attached,
 * it inflates a layout, wires up the buttons and listens for the preview surface. Once the surface
 * exists, it opens the camera, picks a picture size and starts a rotated preview. A capture runs
 * autofocus and then TakePicture. The JPEG is rotated, recompressed, shown as the thumbnail, and
 * stored in Data.Instance, either in the image list (package mode) or as the single proof image.
 * Closing the page sets PageResult, pops the page and releases the camera.
 */
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Hardware;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;
using FensaZo.Shared.BL;
using FensaZo.Shared.Localization.Resx;
using FensaZo.Shared.UI;
using System;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace FensaZo.Droid
{
    /// <summary>
    /// The class implements the surface, autofocus and picture callbacks itself, so it passes
    /// `this` to TextureView, AutoFocus and TakePicture.
    /// </summary>
    public class CameraPageRenderer : PageRenderer, TextureView.ISurfaceTextureListener, Android.Hardware.Camera.IAutoFocusCallback, Android.Hardware.Camera.IPictureCallback
    {
        /// <summary>
        /// This is null until OnSurfaceTextureAvailable opens the camera, and null again after
        /// ReleaseCameraAndPreview.
        /// </summary>
        private Android.Hardware.Camera camera;
        private Android.Widget.ImageButton buttonTakePhoto;
        private Android.Widget.Button buttonDone;
        private Android.Widget.Button buttonSkip;
        private Android.Widget.ImageButton buttonImageThumbnail;

        private Android.Views.View view;
        private Activity activity;
        private TextureView textureView;
        /// <summary>
        /// Set in OnElementChanged and used for every pop and push navigation from the buttons and
        /// the capture callback.
        /// </summary>
        private PbContentPage currentPage;

        /// <summary>
        /// Returns Data.Instance, through which this renderer reads and writes settings, images,
        /// the current asset and the page result.
        /// </summary>
        public static Data g
        {
            get { return Data.Instance; }
        }

        private int TARGET_IMAGE_WIDTH = 480;

        public CameraPageRenderer(Android.Content.Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Page> e)
        {
            base.OnElementChanged(e);
            // Builds the UI only when the element is first attached, not when it is replaced.
            if (e.OldElement == null && Element != null)
            {
                try
                {
                        // SetupUserInterface must run first, because SetupEventHandlers looks up
                        // buttons inside the view it inflates.
                        SetupUserInterface();
                        SetupEventHandlers();
                        AddView(view);

                    // If the element is not a PbContentPage, the cast throws and the catch below
                    // logs it.
                    currentPage = (PbContentPage)e.NewElement;
                    (currentPage as Xamarin.Forms.Page).Appearing += CurrentPage_Appearing;
                }
                catch(Exception ex)
                {
                    Logger.Log(LogSeverity.Error, "CAMERA ERROR in OnElementChanged", ex);
                }
            }
        }

        /// <summary>
        /// Resets the thumbnail to the info icon, then in package mode replaces it with the newest
        /// image that has bytes, so returning from another page shows current data.
        /// </summary>
        private void CurrentPage_Appearing(object sender, System.EventArgs e)
        {
            buttonImageThumbnail.SetBackground(this.Resources.GetDrawable("info_white.png"));

            if (g.Images.Count > 0 && g.IsPackageImages)
            {
                ImageItem item = g.Images.FindLast(o => o.ImageBytes != null);

                if(item != null)
                {
                    var bmp = Android.Graphics.BitmapFactory.DecodeByteArray(item.ImageBytes, 0, item.ImageBytes.Length);
                    var d = new BitmapDrawable(this.Resources, bmp);
                    buttonImageThumbnail.SetBackground(d); // thumbnail
                }

            }
        }

        /// <summary>
        /// Marks the result as Cancel on every disposal, then releases the camera only when
        /// disposing managed resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            g.PageResult = PageResults.Cancel;
            if (disposing)
            {
                ReleaseCameraAndPreview();
            }
            base.Dispose(disposing);
        }

        private void SetupUserInterface()
        {
            // The layout inflater comes from the hosting Activity, so the renderer's context is
            // expected to be one.
            activity = this.Context as Activity;
            // The view is inflated without attaching to this parent, and OnElementChanged adds it
            // afterwards with AddView.
            view = activity.LayoutInflater.Inflate(Resource.Layout.AndroidClassicCameraLayout, this, false);
            textureView = view.FindViewById<TextureView>(Resource.Id.textureView);
            // Registering here means camera opening is driven by the surface becoming available,
            // not by page setup.
            textureView.SurfaceTextureListener = this;
        }

        private void SetupEventHandlers()
        {
            buttonTakePhoto = view.FindViewById<Android.Widget.ImageButton>(Resource.Id.buttonTakePhoto);
            buttonTakePhoto.Click += TakePhotoButtonTapped;

            buttonDone = view.FindViewById<Android.Widget.Button>(Resource.Id.btnDone);
            buttonDone.Text = TextResources.image_capture_done;
            buttonDone.Click += DoneButton_Click;
            buttonDone.SetBackgroundResource(Resource.Drawable.red_rounded);

            buttonImageThumbnail = view.FindViewById<Android.Widget.ImageButton>(Resource.Id.buttonImageThumbnail);

            buttonSkip = view.FindViewById<Android.Widget.Button>(Resource.Id.btnSkip);
            buttonSkip.Text = TextResources.sig_skip;
            buttonSkip.Click += SkipButton_Click;
            buttonSkip.SetBackgroundResource(Resource.Drawable.red_rounded);

            // Skip appears only when a proof picture is optional and no package images are being
            // taken. Otherwise the layout's own visibility applies.
            if (!g.Settings.IsProofPictureRequired && !g.IsPackageImages)
            {
                buttonSkip.Visibility = ViewStates.Visible;
            }

            // Clears any earlier proof image so the page starts without one.
            g.ProofOfDeliveryImage = null;

            buttonImageThumbnail.Visibility = ViewStates.Visible;
            if (g.Images.Count > 0 && g.IsPackageImages)
            {
                ImageItem item = g.Images.FindLast(o => o.ImageBytes != null);

                if (item != null)
                {
                    var bmp = Android.Graphics.BitmapFactory.DecodeByteArray(item.ImageBytes, 0, item.ImageBytes.Length);
                    var d = new BitmapDrawable(this.Resources, bmp);
                    buttonImageThumbnail.SetBackground(d); // thumbnail
                }

            }
            buttonImageThumbnail.Click += ThumbImage_Click;
        }

        /// <summary>
        /// Measures and places the inflated view to fill exactly this renderer's bounds. For
        /// example, l=0, r=1080, t=0, b=1920 gives a 1080x1920 view at the origin.
        /// </summary>
        protected override void OnLayout(bool changed, int l, int t, int r, int b)
        {
            base.OnLayout(changed, l, t, r, b);
            
            var msw = MeasureSpec.MakeMeasureSpec(r - l, MeasureSpecMode.Exactly);
            var msh = MeasureSpec.MakeMeasureSpec(b - t, MeasureSpecMode.Exactly);
            view.Measure(msw, msh);
            view.Layout(0, 0, r - l, b - t);

        }

        public void OnSurfaceTextureUpdated(Android.Graphics.SurfaceTexture surface)
        {
        }

        /// <summary>
        /// Releases any camera still held, opens the default camera, sizes the texture view to the
        /// surface and feeds it the preview.
        /// </summary>
        public void OnSurfaceTextureAvailable(Android.Graphics.SurfaceTexture surface, int width, int height)
        {
            try
            {
                if (camera != null)
                {
                    ReleaseCameraAndPreview();
                }

                camera = Android.Hardware.Camera.Open();
                textureView.LayoutParameters = new FrameLayout.LayoutParams(width, height);
                camera.SetPreviewTexture(surface);

                PrepareAndStartCamera();
            }
            catch(Exception ex)
            {
                Logger.Log(LogSeverity.Error, "CAMERA ERROR in OnSurfaceTextureAvailable", ex);
            }
        }

        /// <summary>
        /// Returning true lets the TextureView release the surface itself. With no camera open, it
        /// returns false.
        /// </summary>
        public bool OnSurfaceTextureDestroyed(Android.Graphics.SurfaceTexture surface)
        {
            if (camera == null)
            {
                return false;
            }

            camera.StopPreview();
            camera.Release();
            
            return true;
        }

        /// <summary>
        /// Recomputes parameters and restarts the preview for the new size.
        /// </summary>
        public void OnSurfaceTextureSizeChanged(Android.Graphics.SurfaceTexture surface, int width, int height)
        {
            PrepareAndStartCamera();
        }

        /// <summary>
        /// The preview is stopped before parameters change and restarted afterwards. The method
        /// does nothing until a camera is open.
        /// </summary>
        private void PrepareAndStartCamera()
        {
            if (camera == null)
            {
                return;
            }

            camera.StopPreview();

            var display = activity.WindowManager.DefaultDisplay;            

            var parameters = camera.GetParameters();
            // Picks the narrowest supported size at least as wide as the display, else the widest, e.g.
            // sizes 640, 1280 and 1920 on a 1080 px display give 1280, and on a 2160 px display 1920.
            Android.Hardware.Camera.Size pictureSize = parameters.SupportedPictureSizes
                .ToList()
                .OrderBy(o => o.Width)
                .ToList()
                .Find(o => o.Width >= display.Width)
                ?? parameters.SupportedPictureSizes.OrderByDescending(o => o.Width).First();

            // set picture size
            parameters.SetPictureSize(pictureSize.Width, pictureSize.Height);


            camera.SetParameters(parameters);
            // Turns the on-screen preview 90 degrees for portrait display. The captured bytes are
            // not rotated by this, which is why OnPictureTaken rotates the bitmap.
            camera.SetDisplayOrientation(90);
            camera.StartPreview();
        }

        /// <summary>
        /// The success flag is ignored, so a picture is taken even if focus failed. The button
        /// stays disabled until OnPictureTaken finishes, which blocks overlapping captures.
        /// </summary>
        public void OnAutoFocus(bool success, Android.Hardware.Camera camera)
        {
            buttonTakePhoto.Enabled = false;

            // Only the JPEG callback is supplied, and it is this instance's OnPictureTaken.
            camera.TakePicture(null, null, this);
        }

        public async void OnPictureTaken(byte[] data, Android.Hardware.Camera camera)
        {
            Logger.Log(LogSeverity.Debug, "Start");
            Bitmap image;

            // InPurgeable lets the system reclaim the decoded pixels under memory pressure.
            Android.Graphics.BitmapFactory.Options options = new Android.Graphics.BitmapFactory.Options();
            options.InPurgeable = true;
            image = Android.Graphics.BitmapFactory.DecodeByteArray(data, 0, data.Length, options);

            camera.StopPreview();

            // rotate the picture
            int columns = image.Width, rows = image.Height;
            Matrix matrix = new Matrix();
            matrix.PostRotate(90);

            try
            {
                // Rotates the frame 90 degrees with filtering, e.g. a 1920x1080 capture becomes
                // 1080x1920.
                image = Bitmap.CreateBitmap(image, 0, 0, columns, rows, matrix, true);

                var bmp = new BitmapDrawable(this.Resources, image);
                buttonImageThumbnail.SetBackground(bmp);


                // Re-encodes the rotated bitmap as JPEG at quality 80 via BitmapToBytes.
                var imageBytes = BitmapToBytes(image);

                int assetId = g.CurrentAsset.AssetID;

                ImageItem imageItem = new ImageItem(assetId, ImageItemType.JPG, imageBytes);

                // Assign the specific picture to the image item's ImageSource
                imageItem.Picture = Xamarin.Forms.ImageSource.FromStream(() =>
                {
                    // Each request for the ImageSource gets a new stream over the same bytes, so
                    // the picture can be loaded more than once.
                    return new System.IO.MemoryStream(imageItem.ImageBytes);
                });

                // add the image to the images collection                
                if (g.IsPackageImages)
                {
                    // Package mode appends the image and counts it. Proof mode keeps only the
                    // latest capture.
                    g.Images.Add(imageItem);
                    g.MaxImagesInGroup++; // add group counter
                }
                else
                {
                    g.ProofOfDeliveryImage = imageItem;
                }
            }
            catch(Exception ex)
            {
                Logger.Log(LogSeverity.Error, "Error processing image from camera", ex);
            }

            // update the image count here and move to next page if necessary

            if (g.MaxImagesInGroup < g.Settings.MaxImages || !g.IsPackageImages)
            {
                camera.StartPreview();
            }
            else
            {
                //nav to next page
                g.PageResult = PageResults.Cancel;
                // The pop is awaited before the camera is released.
                await currentPage.PopAsync();
                ReleaseCameraAndPreview();
            }

            // Re-enabled on both paths, including after a processing error.
            buttonTakePhoto.Enabled = true;
            Logger.Log(LogSeverity.Debug, "Finish");
        }

        /// <summary>
        /// In package mode it previews the newest image with bytes. In proof mode it previews the
        /// proof image, or does nothing if there is none.
        /// </summary>
        private void ThumbImage_Click(object sender, EventArgs e)
        {

            ImageItem img = g.Images.FindLast(o => o.ImageBytes != null);

            if(!g.IsPackageImages && g.ProofOfDeliveryImage == null)
            {
                return;
            }

            if (!g.IsPackageImages)
            {
                img = g.ProofOfDeliveryImage;
            }

            currentPage.Navigation.PushAsync(new ImagePreviewPage(img));
        }

        private void DoneButton_Click(object sender, EventArgs e)
        {
            // Only proof mode reports OK. Package mode reports Cancel.
            g.PageResult = g.IsPackageImages ? PageResults.Cancel : PageResults.OK;
            currentPage.PopAsync();
            ReleaseCameraAndPreview();
        }
        private void SkipButton_Click(object sender, EventArgs e)
        {
            g.PageResult = g.IsPackageImages ? PageResults.Cancel : PageResults.OK;
            // Skipping clears both the asset's proof image ID and the stored proof image before
            // leaving.
            g.CurrentAsset.ProofOfDeliveryImageID = 0;
            g.ProofOfDeliveryImage = null;
            currentPage.PopAsync();
            ReleaseCameraAndPreview();
        }

        /// <summary>
        /// Starts autofocus only. The capture continues in OnAutoFocus, and a tap before the camera
        /// opens is ignored.
        /// </summary>
        private async void TakePhotoButtonTapped(object sender, EventArgs e)
        {
            if (camera == null)
            {
                return;
            }

            camera.AutoFocus(this);
        }


        private void ReleaseCameraAndPreview()
        {
            if (camera == null)
            {
                return;
            }

            camera.Release();
            // Nulling the field turns later calls into no-ops, so releasing from several exit
            // paths is harmless.
            camera = null;
        }

        /// <summary>
        /// Returns the bitmap as JPEG bytes at quality 80, the same encoding used for stored
        /// captures.
        /// </summary>
        public static byte[] BitmapToBytes(Android.Graphics.Bitmap image)
        {
            using (System.IO.MemoryStream stream = new System.IO.MemoryStream())
            {
                image.Compress(Android.Graphics.Bitmap.CompressFormat.Jpeg, 80, stream);
                return stream.ToArray();
            }
        }
    }
}
