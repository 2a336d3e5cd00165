/*
 * Shows a modal page where the user draws a signature by touch, optionally over a background image
 * decoded from the given path. Each touch builds a path in inProgressPaths, keyed by touch id.
 * Releasing the touch moves the path onto drawingStack as a finished stroke. Every paint pass
 * draws the background, the finished strokes and the live strokes to the screen. The same pass
 * draws only the background and finished strokes into the off-screen bmpOut, which SaveChanges
 * encodes as JPEG and hands to SketchSaved listeners before closing the page. The undo and save
 * labels respond only while drawingStack holds strokes.
 */
using RalsaVel.Controls;
using RalsaVel.Util;
using Newtonsoft.Json;
using Plugin.DeviceOrientation;
using Plugin.DeviceOrientation.Abstractions;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using TouchTracking;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RalsaVel
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SignaturePage : ContentPage
    {
        /// <summary>
        /// Raised by SaveChanges with the encoded JPEG bytes in args.data, before the page is
        /// popped.
        /// </summary>
        public event SketchSavedEventHandler SketchSaved;

        /// <summary>
        /// Keying by touch id lets several fingers draw at once; a path leaves this map on release,
        /// cancel or exit.
        /// </summary>
        private Dictionary<long, SKPath> inProgressPaths = new Dictionary<long, SKPath>();
        /// <summary>
        /// Live strokes are drawn with this paint, and each finished stroke stores the result of
        /// SketchPage.CopyPaint on it.
        /// </summary>
        private SKPaint currentPaint = new SKPaint
        {
            Style = SKPaintStyle.Stroke,
            Color = SKColors.Black,
            StrokeWidth = 5,
            StrokeCap = SKStrokeCap.Round,
            StrokeJoin = SKStrokeJoin.Round
        };
        /// <summary>
        /// Strokes are painted in Index order, not in the order the stack enumerates them.
        /// </summary>
        private Stack<SKDrawing> drawingStack = new Stack<SKDrawing>();
        private SKBitmap bitmap;
        private SKBitmap bgImg;
        private bool didFinishLoad;
        /// <summary>
        /// Pre-incremented on each release, so the first finished stroke gets Index 1.
        /// </summary>
        private int curIdx;
        /// <summary>
        /// Created on the first paint after load at the surface size, and drawn into through
        /// canvasOut.
        /// </summary>
        private SKBitmap bmpOut;
        private SKCanvas canvasOut;
        /// <summary>
        /// Set once the background offset is computed, so height_diff is worked out only on the
        /// first paint that has a background.
        /// </summary>
        private bool calc_diff;
        private float height_diff;

        private SignaturePage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// A null or empty path leaves bgImg null, and the page then draws on plain white.
        /// </summary>
        public SignaturePage(string inputPath) : this()
        {
            curIdx = 0;

            // Locks to whatever orientation is current when the page is built.
            CrossDeviceOrientation.Current.LockOrientation(CrossDeviceOrientation.Current.CurrentOrientation);

            if (!string.IsNullOrEmpty(inputPath))
            {
                inputPath = AppSingleton.Instance.FixLibraryPathiOS(inputPath);
                var raw = AppSingleton.Instance.FileToByteArray(inputPath);
                bgImg = SKBitmap.Decode(raw);
            }

            Appearing += SignaturePage_Appearing;
            // The app-wide event is followed only while the page shows, so it does not keep a
            // closed page alive.
            Disappearing += (s,a) => {CrossDeviceOrientation.Current.UnlockOrientation(); CrossDeviceOrientation.Current.OrientationChanged -= Current_OrientationChanged;};

            InitButtons();
        }

        /// <summary>
        /// Clears every stroke and also drops the background image, rather than removing only the
        /// last stroke.
        /// </summary>
        private void UndoChanges()
        {
            bgImg = null;
            drawingStack.Clear();
            canvasView.InvalidateSurface();
            UpdateButtons();
        }

        /// <summary>
        /// bmpOut holds the background and finished strokes but not strokes still in progress; it
        /// is encoded at JPEG quality 90.
        /// </summary>
        private async Task SaveChanges()
        {
            try
            {
                var args = new SketchSavedEventArgs();
                using (var image = SKImage.FromBitmap(bmpOut))
                using (var data = image.Encode(SKEncodedImageFormat.Jpeg, 90))
                using (var stream = data.AsStream())
                    args.data = StreamUtil.ReadFully(stream);
                SketchSaved?.Invoke(this, args);
                await Navigation.PopModalAsync();
            }
            catch( Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Answering No keeps the page open; Yes closes it without raising SketchSaved.
        /// </summary>
        private async Task CancelChanges()
        {
            var promptText = "Do you want to discard this signature and get back to your checklist?";
            var doCancel = await DisplayAlert("Are you sure?",
                promptText, "Yes", "No");
            if(!doCancel)
            {
                return;
            }
            await Navigation.PopModalAsync();
        }

        private void InitButtons()
        {
            // The count check keeps a second tap handler from being added when InitButtons runs
            // again from Appearing.
            if (lblCancel.GestureRecognizers.Count == 0)
            {
                var tapCancel = new TapGestureRecognizer();
                tapCancel.Tapped += async (s, e) => await CancelChanges();
                lblCancel.GestureRecognizers.Add(tapCancel);
            }
            UpdateButtons();
        }

        /// <summary>
        /// Runs after every paint pass. Recognizers are added only when none exist and are removed
        /// when the stack is empty, so the labels also stop taking taps, not just look disabled.
        /// </summary>
        private void UpdateButtons()
        {
            if(drawingStack.Count > 0)
            {
                lblUndo.Enabled = true;
                if (lblUndo.GestureRecognizers.Count == 0)
                {
                    var tapUndo = new TapGestureRecognizer();
                    tapUndo.Tapped += (s, e) => UndoChanges();
                    lblUndo.GestureRecognizers.Add(tapUndo);
                }

                lblSave.Enabled = true;
                if (lblSave.GestureRecognizers.Count == 0)
                {
                    var tapSave = new TapGestureRecognizer();
                    tapSave.Tapped += async (s, e) => await SaveChanges();
                    lblSave.GestureRecognizers.Add(tapSave);
                }
            }
            else
            {
                lblUndo.Enabled = false;
                lblUndo.GestureRecognizers.Clear();

                lblSave.Enabled = false;
                lblSave.GestureRecognizers.Clear();
            }
        }

        private void Current_OrientationChanged(object sender, OrientationChangedEventArgs e)
        {

        }

        /// <summary>
        /// Subscribes on each appearance to match the unsubscribe in Disappearing. The first time
        /// only, it waits half a second, drops bmpOut so the next paint rebuilds it at the surface
        /// size, and then allows touch input.
        /// </summary>
        private async void SignaturePage_Appearing(object sender, EventArgs e)
        {
            CrossDeviceOrientation.Current.OrientationChanged += Current_OrientationChanged;
            if (!didFinishLoad)
            {
                await Task.Delay(500);
                bmpOut = null;
                calc_diff = false;
                canvasView.InvalidateSurface();
                InitButtons();
                didFinishLoad = true;
            }
        }

        private void OnTouchEffectAction(object sender, TouchActionEventArgs args)
        {
            // Touches arriving before the first load finishes are ignored.
            if (!didFinishLoad)
            {
                return;
            }
            switch (args.Type)
            {
                case TouchActionType.Pressed:
                    // A repeated Pressed for an id that is already drawing is ignored.
                    if (!inProgressPaths.ContainsKey(args.Id))
                    {
                        var newpath = new SKPath();
                        newpath.MoveTo(ConvertToPixel(args.Location));

                        inProgressPaths.Add(args.Id, newpath);
                        canvasView.InvalidateSurface();
                    }
                    break;
                case TouchActionType.Moved:
                    if (inProgressPaths.ContainsKey(args.Id))
                    {
                        inProgressPaths[args.Id].LineTo(ConvertToPixel(args.Location));
                        canvasView.InvalidateSurface();
                    }
                    break;
                case TouchActionType.Released:
                    if (inProgressPaths.ContainsKey(args.Id))
                    {
                        // The finished path gets the next index and its own paint, so it keeps its
                        // look if currentPaint changes.
                        drawingStack.Push(
                            new SKDrawing
                            {
                                Index = ++curIdx,
                                Thing = inProgressPaths[args.Id],
                                Paint = SketchPage.CopyPaint(currentPaint)
                            }
                        );
                        inProgressPaths.Remove(args.Id);
                        canvasView.InvalidateSurface();
                    }
                    break;
                // Cancelled and Exited both drop the stroke without keeping it.
                case TouchActionType.Cancelled:
                    if (inProgressPaths.ContainsKey(args.Id))
                    {
                        inProgressPaths.Remove(args.Id);
                        canvasView.InvalidateSurface();
                    }
                    break;
                case TouchActionType.Exited:
                    if (inProgressPaths.ContainsKey(args.Id))
                    {
                        inProgressPaths.Remove(args.Id);
                        canvasView.InvalidateSurface();
                    }
                    break;
            }
        }

        /// <summary>
        /// Thing is stored as object and cast back to SKPath when painting.
        /// </summary>
        class SKDrawing
        {
            public int Index { set; get; }
            public Object Thing { set; get; }
            public SKPaint Paint { set; get; }
        }

        void OnCanvasViewPaintSurface(object sender, SKPaintSurfaceEventArgs args)
        {
            SKImageInfo info = args.Info;
            SKSurface surface = args.Surface;
            SKCanvas canvas = surface.Canvas;

            // bmpOut keeps the size of the surface it was created for; later paints reuse it.
            if (bmpOut == null)
            {
                bmpOut = new SKBitmap(info);
                canvasOut = new SKCanvas(bmpOut);
            }

            // The saved bitmap is filled with opaque white (hue 0, saturation 0, value 100), with
            // Src replacing the old pixels.
            canvas.Clear();
            canvasOut.Clear();
            canvasOut.DrawColor(
                SKColor.FromHsv(0,0,100,255),
                SKBlendMode.Src
            );

            if(bgImg != null)
            {
                if(!calc_diff)
                {
                    calc_diff = true;
                    var originalWidth = (float)bgImg.Width;
                    var originalHeight = (float)bgImg.Height;
                    var newWidth = (float)info.Width;
                    var newHeight = (float)info.Height;

                    // Vertical slack left after scaling the image to full canvas width. For a
                    // 1000x1500 canvas and a 2000x1000 image, the scaled height is 500 and
                    // height_diff is 1000, so the image spans y 500 to 1000. A taller image gives
                    // a negative value and overflows top and bottom.
                    height_diff = newHeight - (newWidth / originalWidth) * originalHeight;
                }
                canvas.DrawBitmap(bgImg,
                    new SKRect(
                        0,
                        height_diff / 2,
                        info.Width,
                        info.Height - height_diff / 2
                    ),null);
                canvasOut.DrawBitmap(bgImg,
                    new SKRect(
                        0,
                        height_diff / 2,
                        info.Width,
                        info.Height - height_diff / 2
                    ), null);
            }

            // Oldest strokes first, so newer strokes are drawn over older ones.
            foreach (var item in this.drawingStack.OrderBy(c => c.Index))
            {
                var path = (SKPath)item.Thing;
                canvas.DrawPath(path, item.Paint);
                canvasOut.DrawPath(path, item.Paint);
            }

            // Live strokes go only to the screen, not into bmpOut.
            foreach (SKPath path in inProgressPaths.Values)
            {
                canvas.DrawPath(path, currentPaint);
            }

            UpdateButtons();
        }

        /// <summary>
        /// Touch locations arrive in view units and are scaled to canvas pixels. With a view width
        /// of 400, a canvas width of 1200 and X 100, the result is X 300.
        /// </summary>
        private SKPoint ConvertToPixel(Point pt)
        {
            return new SKPoint((float)(canvasView.CanvasSize.Width * pt.X / canvasView.Width),
                               (float)(canvasView.CanvasSize.Height * pt.Y / canvasView.Height));
        }

        public static SKBitmap Rotate(SKBitmap bmp, int degrees)
        {
            SKBitmap rotatedBmp = null;
            // For 90 and 270 degrees the width and height swap, so a 200x100 input turned 90
            // degrees becomes 100x200. The image is turned about the centres of both bitmaps, so
            // it stays inside the new bitmap at any multiple of 90 degrees.
            if (degrees % 180 != 0)
            {
                // flip orientation for odd multiples of 90 degrees
                rotatedBmp = new SKBitmap(
                    bmp.Height,
                    bmp.Width,
                    false);
            }
            else
            {
                // same orientation for all other angles
                rotatedBmp = new SKBitmap(
                    bmp.Width,
                    bmp.Height,
                    false);
            }

            // The canvas is disposed before the bitmap is returned, so all drawing has finished by
            // then.
            using (var surface = new SKCanvas(rotatedBmp))
            {
                // The transforms apply to drawn points in reverse order: the bitmap is shifted so
                // its centre is at the origin, rotated, and then moved to the centre of the new
                // bitmap.
                surface.Translate(rotatedBmp.Width / 2f, rotatedBmp.Height / 2f);
                surface.RotateDegrees(degrees);
                surface.Translate(-bmp.Width / 2f, -bmp.Height / 2f);
                surface.DrawBitmap(bmp, 0, 0);
            }
            return rotatedBmp;
        }
    }
}
