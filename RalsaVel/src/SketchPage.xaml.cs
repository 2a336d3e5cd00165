/*
 * Runs a modal sketch page where the user draws freehand strokes, lines, ovals and rectangles with
 * finger touches over an optional background image, then hands the result back as JPEG bytes.
 * Touch events build one shape per finger id in the in-progress dictionaries. On release each
 * shape is pushed onto drawingStack with its own paint copy and an increasing index, and undo and
 * redo move items between drawingStack and undoStack. Each paint pass draws the background and the
 * committed shapes both to the screen and to the offscreen bmpOut, while in-progress shapes go to
 * the screen only. Saving encodes bmpOut and raises SketchSaved before closing the page, and
 * touches are ignored until the first Appearing has finished its setup.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using RalsaVel.Models;
using RalsaVel.Util;
using TouchTracking;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using System.IO;
using Plugin.DeviceOrientation;

namespace RalsaVel
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SketchPage : ContentPage
    {
        # region Private Data

        SKBitmap bitmap;
        /// <summary>
        /// Background image, either decoded from a file path or copied from a caller's bitmap; null
        /// when the page has no background.
        /// </summary>
        SKBitmap bgImg;
        /// <summary>
        /// Rotation in degrees reported for the input file, passed to Rotate by InitSketchPage when
        /// it is not zero; it stays 0 for the bitmap constructor.
        /// </summary>
        int initOrientation;
        /// <summary>
        /// Set at the end of the first Appearing; until then OnTouchEffectAction returns at once,
        /// so no shape can start before the output bitmap is reset.
        /// </summary>
        bool didFinishLoad;
        /// <summary>
        /// Offscreen copy of the sketch that SaveChanges encodes; it holds the background and
        /// committed shapes but never in-progress ones. Setting it to null makes the next paint
        /// pass allocate it again at the current surface size.
        /// </summary>
        SKBitmap bmpOut;
        SKCanvas canvasOut;
        /// <summary>
        /// True once height_diff has been worked out for the current surface; Appearing resets it
        /// so the value follows the surface size after load.
        /// </summary>
        bool calc_diff;
        /// <summary>
        /// Vertical surface pixels left over when the background is scaled to the full surface
        /// width, split evenly above and below the image; it is negative when the scaled image is
        /// taller than the surface.
        /// </summary>
        float height_diff = 0;

        // keyed on the ID of the finger
        Dictionary<long, SKPath> inProgressPaths = new Dictionary<long, SKPath>();
        /// <summary>
        /// Each dictionary holds the shape that a finger is dragging right now, so several fingers
        /// can draw at once; an entry lives from Pressed until Released or Cancelled.
        /// </summary>
        Dictionary<long, SKCircle> inProgressCircles = new Dictionary<long, SKCircle>();
        Dictionary<long, SKLine> inProgressLines = new Dictionary<long, SKLine>();
        Dictionary<long, SKRectangle> inProgressRectangles = new Dictionary<long, SKRectangle>();

        /// <summary>
        /// One committed drawing step. Tool says how to read Thing: an SKPath for DRAW, otherwise
        /// one of the two-point shape classes below.
        /// </summary>
        class SKDrawing
        {
            /// <summary>
            /// Taken from an increasing counter at commit time; painting sorts by it so older steps
            /// are drawn first and newer ones cover them.
            /// </summary>
            public int Index { get; set; }
            public object Thing { get; set; }
            public Tools Tool { get; set; }
            /// <summary>
            /// A private copy of the paint at commit time, so changing the current color later does
            /// not recolor steps already drawn.
            /// </summary>
            public SKPaint Paint { get; set; }
        }

        /// <summary>
        /// The two points are the press point and the latest drag point in surface pixels; line,
        /// circle and rectangle share this layout and differ only in how painting reads them.
        /// </summary>
        class SKLine
        {
            public SKPoint firstPoint;
            public SKPoint lastPoint;
        }
        class SKCircle
        {
            public SKPoint firstPoint;
            public SKPoint lastPoint;
        }
        class SKRectangle
        {
            public SKPoint firstPoint;
            public SKPoint lastPoint;
        }

        /// <summary>
        /// The numeric values are stored as strings in app settings and parsed back in
        /// InitSketchPage, so changing them alters how saved choices load.
        /// </summary>
        public enum Tools : int
        {
            DRAW = 1,
            LINE = 2,
            CIRCLE = 3,
            RECTANGLE = 4,
        }

        public Tools currentTool = Tools.DRAW;
        public ColorPickerColors currentColor = ColorPickerColors.RED;
        /// <summary>
        /// Paint used for in-progress shapes and copied into each committed step; only its color is
        /// changed at run time.
        /// </summary>
        SKPaint currentPaint = new SKPaint
        {
            Style = SKPaintStyle.Stroke,
            Color = SKColors.Red,
            StrokeWidth = 10,
            StrokeCap = SKStrokeCap.Round,
            StrokeJoin = SKStrokeJoin.Round
        };

        /// <summary>
        /// Committed steps, newest on top; undo pops from here to undoStack and redo moves them
        /// back, so both stacks keep the same objects.
        /// </summary>
        Stack<SKDrawing> drawingStack = new Stack<SKDrawing>();
        Stack<SKDrawing> undoStack = new Stack<SKDrawing>();

        /// <summary>
        /// Only grows, even across undo, so a step redone after undo keeps an index above
        /// everything committed before it.
        /// </summary>
        private int curIdx = 0;
        public event SketchSavedEventHandler SketchSaved;


        #endregion
        #region Implement Undo Redo Save Titlebar Buttons

        private SketchPage()
        {
            InitializeComponent();
        }
        /// <summary>
        /// A null or empty path gives a page with no background; otherwise the file is read fully
        /// into memory and decoded before InitSketchPage runs.
        /// </summary>
        public SketchPage(string inputPath) : this()
        {
            if (!string.IsNullOrEmpty(inputPath))
            {
                inputPath = AppSingleton.Instance.FixLibraryPathiOS(inputPath);

                initOrientation = AppSingleton.Instance.GetImageOrientation(inputPath);
                byte[] imageBytes = AppSingleton.Instance.FileToByteArray(inputPath);
                bgImg = SKBitmap.Decode(imageBytes);
            }

            InitSketchPage();
        }
        public SketchPage(SKBitmap backgroundImage) : this()
        {
            curIdx = 0;
            // The page draws from its own copy of the caller's bitmap; initOrientation is still 0
            // here, so InitSketchPage does not rotate it.
            bgImg = backgroundImage.Copy();

            InitSketchPage();

        }
        /// <summary>
        /// Locks the screen orientation to suit the background, wires the page events and buttons,
        /// and loads the saved tool and color; each public constructor calls it after
        /// InitializeComponent.
        /// </summary>
        public void InitSketchPage()
        {
            if (bgImg == null)
            {
                // With no background, the screen stays in whatever orientation it was in when the
                // page opened.
                CrossDeviceOrientation.Current.LockOrientation(CrossDeviceOrientation.Current.CurrentOrientation);
            }
            else
            {
                Debug.WriteLine("bgImg.Width: " + bgImg.Width);
                Debug.WriteLine("bgImg.Height: " + bgImg.Height);
                if (this.initOrientation != 0)
                {
                    // Rotation runs before the width and height test below, so the orientation
                    // lock is chosen from the image as it will be shown; for example a 4000x3000
                    // image with 90 degrees becomes 3000x4000 and locks to Portrait.
                    this.bgImg = Rotate(this.bgImg, this.initOrientation);
                    Debug.WriteLine("bgImg.Width AFTER: " + this.bgImg.Width);
                    Debug.WriteLine("bgImg.Height AFTER: " + this.bgImg.Height);
                }
                // A wide image locks to PortraitFlipped on iOS and to Landscape on Android; on
                // other platforms no lock is set. A square or tall image locks to Portrait.
                if (bgImg.Width > bgImg.Height)
                {
                    switch (Device.RuntimePlatform)
                    {
                        case Device.iOS:
                            CrossDeviceOrientation.Current.LockOrientation(
                                Plugin.DeviceOrientation.Abstractions.DeviceOrientations.PortraitFlipped);
                            break;
                        case Device.Android:
                            CrossDeviceOrientation.Current.LockOrientation(
                                Plugin.DeviceOrientation.Abstractions.DeviceOrientations.Landscape);
                            break;
                        default:
                            break;
                    }

                }
                else
                {
                    CrossDeviceOrientation.Current.LockOrientation(
                        Plugin.DeviceOrientation.Abstractions.DeviceOrientations.Portrait);
                }
            }

            Appearing += SketchPage_Appearing;
            // On leaving the page the orientation lock is released and the current tool and color
            // are stored as their enum numbers, which the next page reads back below.
            Disappearing += (s, a) =>
            {
                CrossDeviceOrientation.Current.UnlockOrientation();
                // The app-wide event is followed only while the page shows, so it does not keep a
                // closed page alive; Appearing subscribes again.
                CrossDeviceOrientation.Current.OrientationChanged -= Current_OrientationChanged;

                //Save setting changes
                RalsaVel.Models.app_settings.SetValue("sketchColor", ((int)currentColor).ToString());
                RalsaVel.Models.app_settings.SetValue("sketchTool", ((int)currentTool).ToString());
            };

            InitButtons();
            //Get any saved user settings
            var tl = RalsaVel.Models.app_settings.GetValue("sketchTool") ?? "1";
            currentTool = (Tools)int.Parse(tl);
            lblTool.Text = ToolPickerPage.GetToolButtonText(currentTool);

            var col = RalsaVel.Models.app_settings.GetValue("sketchColor") ?? "1";
            currentColor = (ColorPickerColors)int.Parse(col);
            Color color = ColorPickerPage.GetColorForColorPickerColor(currentColor);
            // The Xamarin color channels run from 0 to 1, so each is scaled to 0..255 and rounded
            // to a byte; for example 1.0 gives 255 and 0.5 gives 127.5, which rounds to 128.
            currentPaint.Color = new SKColor(Convert.ToByte(color.R * 0xFF), Convert.ToByte(color.G * 0xFF), Convert.ToByte(color.B * 0xFF));
            lblPalette.TextColor = color;
        }
        /// <summary>
        /// Encodes the offscreen bitmap as JPEG at quality 90, passes the bytes to SketchSaved
        /// listeners, then closes the modal page; it is reachable only through the Save button,
        /// which UpdateButtons wires only when there is at least one committed step.
        /// </summary>
        async Task SaveChanges()
        {
            try
            {
                var evt = new SketchSavedEventArgs();
                using (var image = SKImage.FromBitmap(bmpOut))
                using (var data = image.Encode(SKEncodedImageFormat.Jpeg, 90))
                using (var strm = data.AsStream())
                {
                    evt.data = StreamUtil.ReadFully(strm);
                }
                // Listeners get the bytes before the page is popped; with no listeners the page
                // still closes and the bytes are dropped.
                SketchSaved?.Invoke(this, evt);

                await Navigation.PopModalAsync();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Asks for confirmation and closes the page without raising SketchSaved when the user
        /// answers Yes; No leaves the sketch open as it is.
        /// </summary>
        async Task CancelChanges()
        {
            var message = "Do you want to discard this sketch and get back to your checklist?";
            if (!await DisplayAlert("Are you sure?", message, "Yes", "No"))
                return;
            await Navigation.PopModalAsync();
        }

        /// <summary>
        /// Moves the most recently undone step back on top of drawingStack and repaints; with
        /// nothing to redo only the buttons are refreshed.
        /// </summary>
        void RedoDrawingStep()
        {
            if (undoStack.Count > 0)
            {
                var c = undoStack.Pop();
                drawingStack.Push(c);
                canvasView.InvalidateSurface();
            }

            UpdateButtons();
        }
        /// <summary>
        /// Moves the newest committed step onto undoStack and repaints without it; the step object
        /// is kept whole so redo can restore it exactly.
        /// </summary>
        void UndoDrawingStep()
        {
            if (drawingStack.Count > 0)
            {
                var c = drawingStack.Pop();
                undoStack.Push(c);
                canvasView.InvalidateSurface();
            }
         
            UpdateButtons();
        }

        /// <summary>
        /// Opens the color picker modally; its callback changes the current color, the paint used
        /// for new shapes and the palette label color, leaving committed steps untouched because
        /// each holds its own paint copy.
        /// </summary>
        void LaunchColorPicker()
        {
            var cpp = new ColorPickerPage(currentColor);
            cpp.ColorPicked += (se, ar) =>
            {
                currentColor = ar.Color;
                Color color = ColorPickerPage.GetColorForColorPickerColor(ar.Color);
                currentPaint.Color = new SKColor(Convert.ToByte(color.R * 0xFF), Convert.ToByte(color.G * 0xFF), Convert.ToByte(color.B * 0xFF));
                lblPalette.TextColor = color;
            };

            Navigation.PushModalAsync(cpp);
        }
        /// <summary>
        /// Opens the tool picker modally; the chosen tool applies to the next press, and the label
        /// shows the text the picker supplies.
        /// </summary>
        void LaunchToolPicker()
        {
            var tpp = new ToolPickerPage(currentTool);
            tpp.ToolPicked += (se, ar) =>
            {
                currentTool = ar.Tool;
                lblTool.Text = ar.ToolButtonText;
            };

            Navigation.PushModalAsync(tpp);
        }

        /// <summary>
        /// Attaches tap handlers to the tool, palette and cancel labels once; the count checks
        /// matter because this runs from InitSketchPage and again from the first Appearing, and a
        /// second recognizer would fire the action twice per tap.
        /// </summary>
        void InitButtons()
        {
            if (lblTool.GestureRecognizers.Count == 0)
            {
                // tool picker
                TapGestureRecognizer tapGestureRecognizer = new TapGestureRecognizer();
                tapGestureRecognizer.Tapped += (s, e) =>
                {
                    LaunchToolPicker();
                };
                lblTool.GestureRecognizers.Add(tapGestureRecognizer);
            }
            if (lblPalette.GestureRecognizers.Count == 0)
            {
                // color picker
                TapGestureRecognizer tapGestureRecognizer = new TapGestureRecognizer();
                tapGestureRecognizer.Tapped += (s, e) =>
                {
                    LaunchColorPicker();
                };
                lblPalette.GestureRecognizers.Add(tapGestureRecognizer);
            }

            if (lblCancel.GestureRecognizers.Count == 0)
            {
                // cancel
                TapGestureRecognizer tapGestureRecognizer = new TapGestureRecognizer();
                tapGestureRecognizer.Tapped += async (s, e) =>
                {
                    await CancelChanges();
                };
                lblCancel.GestureRecognizers.Add(tapGestureRecognizer);
            }

            UpdateButtons();
        }


        /// <summary>
        /// Syncs the Undo, Save and Redo labels with the two stacks after every change; Undo and
        /// Save depend on drawingStack, and Redo depends on undoStack.
        /// </summary>
        void UpdateButtons()
        {
            if (drawingStack.Count > 0)
            {
                //Enable Undo button (left side)
                lblUndo.Enabled = true;
                // A recognizer is added only when none is present, so repeated calls while enabled
                // do not stack up handlers.
                if (lblUndo.GestureRecognizers.Count == 0)
                {
                    TapGestureRecognizer tapGestureRecognizer = new TapGestureRecognizer();
                    tapGestureRecognizer.Tapped += (s, e) =>
                    {
                        UndoDrawingStep();
                    };
                    lblUndo.GestureRecognizers.Add(tapGestureRecognizer);
                }

                // Enable save button (title bar right)
                lblSave.Enabled = true;
                if (lblSave.GestureRecognizers.Count == 0)
                {
                    TapGestureRecognizer tapGestureRecognizer = new TapGestureRecognizer();
                    tapGestureRecognizer.Tapped += async (s, e) =>
                    {
                        await SaveChanges();
                    };
                    lblSave.GestureRecognizers.Add(tapGestureRecognizer);
                }

            }
            else
            {
                //Disable Undo button (left side)
                lblUndo.Enabled = false;
                // Removing the recognizers means taps on a disabled label call nothing; they are
                // added again the next time the stack is non-empty.
                lblUndo.GestureRecognizers.Clear();

                // Disable save button (title bar right)
                lblSave.Enabled = false;
                lblSave.GestureRecognizers.Clear();
            }

            if (undoStack.Count > 0)
            {
                //Enable redo button (right side)
                lblRedo.Enabled = true;
                if (lblRedo.GestureRecognizers.Count == 0)
                {
                    TapGestureRecognizer tapGestureRecognizer = new TapGestureRecognizer();
                    tapGestureRecognizer.Tapped += (s, e) =>
                    {
                        RedoDrawingStep();
                    };
                    lblRedo.GestureRecognizers.Add(tapGestureRecognizer);
                }
            }
            else
            {
                //Disable redo button (right side)
                lblRedo.Enabled = false;
                lblRedo.GestureRecognizers.Clear();
            }

        }
        #endregion

        #region Event Handlers

        private void Current_OrientationChanged(object sender, Plugin.DeviceOrientation.Abstractions.OrientationChangedEventArgs e)
        {
            Debug.WriteLine("Sketch Orientation Changed: Portrait" + CrossDeviceOrientation.Current.CurrentOrientation.ToString());
        }

        /// <summary>
        /// Subscribes to orientation changes on every Appearing, matching the unsubscribe on
        /// Disappearing; the rest runs only on the first Appearing.
        /// </summary>
        async void SketchPage_Appearing(object sender, EventArgs e)
        {
            CrossDeviceOrientation.Current.OrientationChanged += Current_OrientationChanged;
            if (!didFinishLoad)
            {
                // After a half-second wait, the output bitmap and background offset are reset so
                // the next paint pass rebuilds them from the surface size at that moment, and only
                // then are touches accepted.
                await Task.Delay(500);
                bmpOut = null;
                this.calc_diff = false;
                canvasView.InvalidateSurface();
                InitButtons();
                didFinishLoad = true;
            }
        }
        /// <summary>
        /// Turns touch events into shapes for the current tool, keyed by finger id: Pressed starts
        /// a shape, Moved updates it, Released commits it to drawingStack and Cancelled drops it.
        /// The button states are refreshed after every event.
        /// </summary>
        void OnTouchEffectAction(object sender, TouchActionEventArgs args)
        {
            if (!didFinishLoad) { return; }
            switch (args.Type)
            {
                // add or remove here
                case TouchActionType.Pressed:
                    //Erase undo stack
                    undoStack = new Stack<SKDrawing>();
                    {
                        switch (currentTool)
                        {
                            case Tools.DRAW:
                                // A second Pressed for a finger id that already has a shape is
                                // ignored, so the shape in progress is kept.
                                if (!inProgressPaths.ContainsKey(args.Id))
                                {
                                    SKPath path = new SKPath();
                                    // Touch points arrive in view units and are stored in surface
                                    // pixels, the same space the paint pass draws in.
                                    path.MoveTo(ConvertToPixel(args.Location));

                                    inProgressPaths.Add(args.Id, path);
                                    canvasView.InvalidateSurface();
                                }
                                break;
                            case Tools.LINE:
                                if (!inProgressLines.ContainsKey(args.Id))
                                {
                                    var start = ConvertToPixel(args.Location);
                                    // Start and end both begin at the press point, so a press
                                    // released without moving commits a zero-length shape.
                                    SKLine ln = new SKLine { firstPoint = start, lastPoint = start };
                                    inProgressLines.Add(args.Id, ln);
                                    canvasView.InvalidateSurface();
                                }
                                break;
                            case Tools.CIRCLE:
                                if (!inProgressCircles.ContainsKey(args.Id))
                                {
                                    var start = ConvertToPixel(args.Location);
                                    SKCircle ci = new SKCircle { firstPoint = start, lastPoint = start };
                                    inProgressCircles.Add(args.Id, ci);
                                    canvasView.InvalidateSurface();
                                }
                                break;
                            case Tools.RECTANGLE:
                                if (!inProgressRectangles.ContainsKey(args.Id))
                                {
                                    var start = ConvertToPixel(args.Location);
                                    SKRectangle rc = new SKRectangle { firstPoint = start, lastPoint = start };
                                    inProgressRectangles.Add(args.Id, rc);
                                    canvasView.InvalidateSurface();
                                }
                                break;
                        }
                    }
                    break;
                case TouchActionType.Moved:
                    {
                        switch (currentTool)
                        {
                            case Tools.DRAW:
                                // Moves for a finger with no shape in progress, such as one
                                // pressed before load finished, are ignored.
                                if (inProgressPaths.ContainsKey(args.Id))
                                {
                                    inProgressPaths[args.Id].LineTo(ConvertToPixel(args.Location));
                                    canvasView.InvalidateSurface();
                                }
                                break;
                            case Tools.LINE:
                                if (inProgressLines.ContainsKey(args.Id))
                                {
                                    var last = ConvertToPixel(args.Location);
                                    inProgressLines[args.Id].lastPoint = last;
                                    canvasView.InvalidateSurface();
                                }
                                break;
                            case Tools.CIRCLE:
                                if (inProgressCircles.ContainsKey(args.Id))
                                {
                                    var last = ConvertToPixel(args.Location);
                                    inProgressCircles[args.Id].lastPoint = last;
                                    canvasView.InvalidateSurface();
                                }
                                break;
                            case Tools.RECTANGLE:
                                if (inProgressRectangles.ContainsKey(args.Id))
                                {
                                    var last = ConvertToPixel(args.Location);
                                    inProgressRectangles[args.Id].lastPoint = last;
                                    canvasView.InvalidateSurface();
                                }
                                break;
                        }
                    }
                    break;
                case TouchActionType.Released:
                    {
                        switch (currentTool)
                        {
                            case Tools.DRAW:
                                if (inProgressPaths.ContainsKey(args.Id))
                                {
                                    // The pre-increment gives the first committed step index 1,
                                    // and the paint is copied so this step keeps today's color.
                                    drawingStack.Push(new SKDrawing { Index = ++curIdx, Thing = inProgressPaths[args.Id], Tool = currentTool, Paint = SketchPage.CopyPaint(currentPaint) });
                                    // Removing the entry stops the paint pass from also drawing
                                    // this shape as in-progress with the current paint.
                                    inProgressPaths.Remove(args.Id);
                                    canvasView.InvalidateSurface();
                                }
                                break;
                            case Tools.LINE:
                                if (inProgressLines.ContainsKey(args.Id))
                                {
                                    drawingStack.Push(new SKDrawing { Index = ++curIdx, Thing = inProgressLines[args.Id], Tool = currentTool, Paint = SketchPage.CopyPaint(currentPaint) });
                                    inProgressLines.Remove(args.Id);
                                    canvasView.InvalidateSurface();
                                }
                                break;
                            case Tools.CIRCLE:
                                if (inProgressCircles.ContainsKey(args.Id))
                                {
                                    drawingStack.Push(new SKDrawing { Index = ++curIdx, Thing = inProgressCircles[args.Id], Tool = currentTool, Paint = SketchPage.CopyPaint(currentPaint) });
                                    inProgressCircles.Remove(args.Id);
                                    canvasView.InvalidateSurface();
                                }
                                break;
                            case Tools.RECTANGLE:
                                if (inProgressRectangles.ContainsKey(args.Id))
                                {
                                    drawingStack.Push(new SKDrawing { Index = ++curIdx, Thing = inProgressRectangles[args.Id], Tool = currentTool, Paint = SketchPage.CopyPaint(currentPaint) });
                                    inProgressRectangles.Remove(args.Id);
                                    canvasView.InvalidateSurface();
                                }
                                break;
                        }
                    }
                    break;
                case TouchActionType.Cancelled:
                    {
                        switch (currentTool)
                        {
                            case Tools.DRAW:
                                // A cancelled touch leaves no trace; nothing is pushed to
                                // drawingStack.
                                if (inProgressPaths.ContainsKey(args.Id))
                                {
                                    inProgressPaths.Remove(args.Id);
                                    canvasView.InvalidateSurface();
                                }
                                break;
                            case Tools.LINE:
                                if (inProgressLines.ContainsKey(args.Id))
                                {
                                    inProgressLines.Remove(args.Id);
                                    canvasView.InvalidateSurface();
                                }
                                break;
                            case Tools.CIRCLE:
                                if (inProgressCircles.ContainsKey(args.Id))
                                {
                                    inProgressCircles.Remove(args.Id);
                                    canvasView.InvalidateSurface();
                                }
                                break;
                            case Tools.RECTANGLE:
                                if (inProgressRectangles.ContainsKey(args.Id))
                                {
                                    inProgressRectangles.Remove(args.Id);
                                    canvasView.InvalidateSurface();
                                }
                                break;
                        }
                    }
                    break;
            }
            UpdateButtons();
        }

        /// <summary>
        /// Redraws everything on each invalidate: the screen canvas gets background, committed
        /// steps and in-progress shapes, while canvasOut gets the same minus in-progress shapes, so
        /// bmpOut always matches what Save should keep.
        /// </summary>
        void OnCanvasViewPaintSurface(object sender, SKPaintSurfaceEventArgs args)
        {
            // we have to do all these weird calculations for the larger canvases since we're drawing them onto smaller ones
            if (bmpOut == null)
            {
                // The output bitmap takes the surface's own size and format the first time it is
                // needed, so saved pixel coordinates match the stored shape points.
                bmpOut = new SKBitmap(args.Info);
                canvasOut = new SKCanvas(bmpOut);
            }
            SKImageInfo info = args.Info;
            SKCanvas canvas = args.Surface.Canvas;
            canvas.Clear();
            canvasOut.Clear();
            // Filling with full-value HSV (white) in Src mode gives the JPEG a white background
            // wherever no image or shape covers it.
            canvasOut.DrawColor(SKColor.FromHsv(0, 0, 100), SKBlendMode.Src);

            // Background drawn first
            if (bgImg != null)
            {
                if (!this.calc_diff)
                {
                    this.calc_diff = true;
                    var wp = (float)bgImg.Width;
                    var hp = (float)bgImg.Height;
                    var ws = (float)info.Width;
                    var hs = (float)info.Height;
                    // The image is scaled to the full surface width and centered vertically. For a
                    // 4000x3000 image on a 1080x1920 surface the scaled height is 1080/4000*3000 =
                    // 810, so height_diff is 1110 and the image spans y 555 to 1365.
                    height_diff = hs - ws / wp * hp;
                }
                // When height_diff is negative the target rectangle reaches above and below the
                // surface, so the top and bottom of the image are cut off.
                canvas.DrawBitmap(bgImg, new SKRect(0, height_diff / 2, info.Width, info.Height - height_diff / 2));
                canvasOut.DrawBitmap(bgImg, new SKRect(0, height_diff / 2, info.Width, info.Height - height_diff / 2));
            }

            // Stack enumeration runs newest-first, so sorting by Index puts the oldest step first
            // and later strokes are painted on top.
            foreach (SKDrawing d in drawingStack.OrderBy(c => c.Index))
            {
                switch (d.Tool)
                {
                    case Tools.DRAW:
                        SKPath p = (SKPath)d.Thing;
                        canvas.DrawPath(p, d.Paint);
                        canvasOut.DrawPath(p, d.Paint);
                        break;
                    case Tools.LINE:
                        SketchPage.SKLine l = (SketchPage.SKLine)d.Thing;
                        canvas.DrawLine(l.firstPoint.X, l.firstPoint.Y, l.lastPoint.X, l.lastPoint.Y, d.Paint);
                        canvasOut.DrawLine(l.firstPoint.X, l.firstPoint.Y, l.lastPoint.X, l.lastPoint.Y, d.Paint);
                        break;
                    case Tools.CIRCLE:
                        SketchPage.SKCircle ci = (SketchPage.SKCircle)d.Thing;
                        // The press point and the latest point are opposite corners of the oval's
                        // bounding box; a drag from (100,100) to (300,200) draws an ellipse 200
                        // wide and 100 tall.
                        SKRect rect1 = new SKRect(ci.firstPoint.X, ci.firstPoint.Y, ci.lastPoint.X, ci.lastPoint.Y);
                        canvas.DrawOval(rect1, d.Paint);
                        canvasOut.DrawOval(rect1, d.Paint);
                        break;
                    case Tools.RECTANGLE:
                        SketchPage.SKRectangle rc = (SketchPage.SKRectangle)d.Thing;
                        SKRect rect = new SKRect(rc.firstPoint.X, rc.firstPoint.Y, rc.lastPoint.X, rc.lastPoint.Y);
                        canvas.DrawRect(rect, d.Paint);
                        canvasOut.DrawRect(rect, d.Paint);
                        break;
                }
            }
            // In-progress shapes use the live paint and go to the screen only, so they appear in
            // the saved image only once committed.
            foreach (SKPath path in inProgressPaths.Values)
            {
                canvas.DrawPath(path, currentPaint);
            }
            foreach (SketchPage.SKLine line in inProgressLines.Values)
            {
                canvas.DrawLine(line.firstPoint.X, line.firstPoint.Y, line.lastPoint.X, line.lastPoint.Y, currentPaint);
            }
            foreach (SketchPage.SKCircle ci in inProgressCircles.Values)
            {
                SKRect rect1 = new SKRect(ci.firstPoint.X, ci.firstPoint.Y, ci.lastPoint.X, ci.lastPoint.Y);
                canvas.DrawOval(rect1, currentPaint);
            }
            foreach (SketchPage.SKRectangle rc in inProgressRectangles.Values)
            {
                SKRect rect = new SKRect(rc.firstPoint.X, rc.firstPoint.Y, rc.lastPoint.X, rc.lastPoint.Y);
                canvas.DrawRect(rect, currentPaint);
            }
        }

        /// <summary>
        /// Scales view coordinates by the ratio of surface pixels to view size on each axis; with a
        /// view 400 units wide and a surface 1200 pixels wide, a touch at X 100 maps to pixel 300.
        /// </summary>
        SKPoint ConvertToPixel(Point pt)
        {
            return new SKPoint((float)(canvasView.CanvasSize.Width * pt.X / canvasView.Width),
                               (float)(canvasView.CanvasSize.Height * pt.Y / canvasView.Height));
        }
        #endregion

        #region Static Methods
        /// <summary>
        /// Copies only style, color, stroke width, cap and join; any other paint setting on the
        /// template is not carried into the copy.
        /// </summary>
        public static SKPaint CopyPaint(SKPaint template)
        {
            SKPaint paint = new SKPaint()
            {
                Style = template.Style,
                Color = template.Color,
                StrokeWidth = template.StrokeWidth,
                StrokeCap = template.StrokeCap,
                StrokeJoin = template.StrokeJoin
            };
            return paint;
        }

        /// <summary>
        /// Rotates a bitmap about its center into a new bitmap, swapping width and height when the
        /// angle is not a multiple of 180. For a 400x300 bitmap at 90 degrees the result is
        /// 300x400: the origin moves to (150,200), the canvas turns, and drawing starts at
        /// (-200,-150) so the source's center lands on the new center.
        /// </summary>
        public static SKBitmap Rotate(SKBitmap bmp, int degrees)
        {
            SKBitmap newBitmap = null;

            // The remainder test covers negative angles as well: -90 and 270 both give a non-zero
            // remainder and so swap the sides.
            if (degrees % 180 != 0)
            {
                newBitmap = new SKBitmap(bmp.Height, bmp.Width, false);
            }
            else
            {
                newBitmap = new SKBitmap(bmp.Width, bmp.Height, false);
            }
            using (var surface = new SKCanvas(newBitmap))
            {
                surface.Translate(newBitmap.Width / 2f, newBitmap.Height / 2f);
                surface.RotateDegrees(degrees);
                surface.Translate(-bmp.Width / 2f, -bmp.Height / 2f);
                surface.DrawBitmap(bmp, 0, 0);
            }
            return newBitmap;
        }
        #endregion
    }
}
