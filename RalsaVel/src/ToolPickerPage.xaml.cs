/*
 * Modal popup that lets the user choose a sketch tool and reports the choice through the
 * ToolPicked event. The constructor marks the label of the current tool as already pressed. It
 * attaches a tap command to each of the four labels, and each command calls ReturnTool with its
 * tool. ReturnTool raises the event with the tool and its button text, then closes the popup.
 * Cancel closes the popup without raising anything.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RalsaVel
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ToolPickerPage 
    {
        static readonly string TOOLSTEXT_DRAW = "\uf0a6";
        static readonly string TOOLSTEXT_LINE = "/";
        static readonly string TOOLSTEXT_CIRCLE = "\uf111";
        static readonly string TOOLSTEXT_RECTANGLE = "\uf0c8";


        public event ToolPickedEventHandler ToolPicked;
        public ToolPickerPage(SketchPage.Tools currentTool = SketchPage.Tools.DRAW)
        {
            InitializeComponent();

            Animation = new Rg.Plugins.Popup.Animations.ScaleAnimation();

            // Each label compares its own tool with currentTool, so at most one label starts
            // pressed; with the default argument, that is the draw label.
            lblDraw.AlreadyPressed = currentTool == SketchPage.Tools.DRAW;
            lblDraw.GestureRecognizers.Add(new TapGestureRecognizer() { Command = new Command(() =>
            {
                ReturnTool(SketchPage.Tools.DRAW);
            })});

            lblLine.AlreadyPressed = currentTool == SketchPage.Tools.LINE;
            lblLine.GestureRecognizers.Add(new TapGestureRecognizer()
            {
                Command = new Command(() =>
            {
                ReturnTool(SketchPage.Tools.LINE);
            })
            });
            lblCircle.AlreadyPressed = currentTool == SketchPage.Tools.CIRCLE;
            lblCircle.GestureRecognizers.Add(new TapGestureRecognizer()
            {
                Command = new Command(() =>
            {
                ReturnTool(SketchPage.Tools.CIRCLE);
            })
            });
            lblRectangle.AlreadyPressed = currentTool == SketchPage.Tools.RECTANGLE;
            lblRectangle.GestureRecognizers.Add(new TapGestureRecognizer()
            {
                Command = new Command(() =>
            {
                ReturnTool(SketchPage.Tools.RECTANGLE);
            })
            }); 
        }


        /// <summary>
        /// The event is raised before the page is popped, so handlers receive the choice while the
        /// popup is still on the navigation stack. With no subscriber, the popup still closes.
        /// </summary>
        async void ReturnTool(SketchPage.Tools tool)
        {
            if (ToolPicked != null)
            {
                ToolPickedEventArgs args = new ToolPickedEventArgs()
                {
                    Tool = tool,
                    ToolButtonText = GetToolButtonText(tool)
                };
                ToolPicked.Invoke(this, args);
            }
            await Navigation.PopModalAsync();
        }

        /// <summary>
        /// Closes the popup without raising ToolPicked, so listeners see no change of tool.
        /// </summary>
        async void btnCancel_Clicked(object sender, EventArgs e)
        {
            await Navigation.PopModalAsync();
        }

        /// <summary>
        /// Static, so other pages can get a tool's button text without opening this popup.
        /// </summary>
        public static string GetToolButtonText(SketchPage.Tools tool)
        {
            switch (tool)
            {
                case SketchPage.Tools.CIRCLE:
                    return TOOLSTEXT_CIRCLE;
                case SketchPage.Tools.LINE:
                    return TOOLSTEXT_LINE;
                case SketchPage.Tools.RECTANGLE:
                    return TOOLSTEXT_RECTANGLE;
                case SketchPage.Tools.DRAW:
                // Any Tools value not listed above falls through to the draw text.
                default:
                    return TOOLSTEXT_DRAW;
            }
        }
    }
}
