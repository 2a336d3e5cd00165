// Stand-in for android.app.Application (Mono.Android's Android.App.Application): the app's own context.
namespace Android.App
{
    public class Application : Content.Context
    {
        static readonly Application context = new Application();

        /// <summary>The application context, the same for the whole run.</summary>
        public static Content.Context Context => context;
    }
}
