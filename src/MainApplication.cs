/*
 * Android application entry point. It restyles every MAUI Entry, wraps startup with crash logging,
 * and builds the app through MauiProgram.
 */
using System;
using Android.App;
using Android.Runtime;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Hosting;
using MobApp.Services;
using static Android.Content.PM.ActivityInfo;
using Color = Android.Graphics.Color;

namespace MobApp
{
    [Application]
    public class MainApplication : MauiApplication
    {
        public MainApplication(IntPtr handle, JniHandleOwnership ownership)
            : base(handle, ownership)
        {
            // Appended in the constructor before any page exists, so every Entry handler created
            // afterwards gets this styling.
            EntryHandler.Mapper.AppendToMapping("Entry", (handler, view) =>
            {
                if (view is Microsoft.Maui.Controls.Entry)
                {
                    // حذف خط زیر در حالت عادی و فوکوس (Underline removal)
                    ((Android.Widget.EditText)handler.PlatformView).BackgroundTintList = Android.Content.Res.ColorStateList.ValueOf(Color.Transparent);

                    // تغییر رنگ پیامک راهنما (Hint) به خاکستری
                    ((Android.Widget.EditText)handler.PlatformView).SetHintTextColor(Android.Content.Res.ColorStateList.ValueOf(Color.Gray));
                }
            });
        }

        public override void OnCreate()
        {
            // Init runs before base.OnCreate builds the MAUI app; the previous process's crash is
            // recorded once that has finished.
            CrashLog.Init();
            base.OnCreate();

            CrashLog.RecordPreviousProcessCrash();
        }

        protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
    }
}
