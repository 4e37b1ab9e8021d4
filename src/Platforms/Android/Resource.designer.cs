// Stand-in for the Resource.designer.cs that the Android build generates for the app's resources (Platforms/Android/Resources).
namespace MobApp
{
    public partial class Resource
    {
        public partial class Color
        {
            public const int page_background_dark = 0x7F050000;
            public const int page_background_light = 0x7F050001;
        }

        public partial class Drawable
        {
            public const int logo = 0x7F060000;
        }
    }
}
