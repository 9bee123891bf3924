/*
 * Builds the app's only page: a content page whose BlazorWebView loads wwwroot/index.html and
 * mounts the Routes component into the element with id app.
 */
using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.Maui.Controls;
using telmerix.Components;

namespace telmerix;

public class App : Application
{
    public App()
    {
        MainPage = new ContentPage
        {
            Content = new BlazorWebView
            {
                HostPage = "wwwroot/index.html",
                RootComponents = { new RootComponent { Selector = "#app", ComponentType = typeof(Routes) } }
            }
        };
    }
}
