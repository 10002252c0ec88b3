/*
 * Page that stacks one or more WebViews in WebViewLayout, each filling the space it is given. Its
 * constructors load a single URL or a list of URLs, and LoadHtml appends another view that renders
 * an HTML string. Every view comes from GetWebView, which also stores it in the public webview
 * field, so that field always holds the most recently created view.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;

using System.Net.Http;

namespace RalvoVo.Views
{
    public partial class WebViewPage : ContentPage
    {
        public WebView webview;

        public WebViewPage()
        {
            InitializeComponent();
        }

        public WebViewPage(Uri source)
        {
            InitializeComponent();
            
            // A single address is wrapped in a list so it goes through the same loading path as
            // the list constructor.
            var sources = new List<Uri>();
            sources.Add(source);
            LoadSources(sources);
        }

        /// <summary>
        /// Each passed address is loaded in its own WebView.
        /// </summary>
        public WebViewPage(List<Uri> sources)
        {
            InitializeComponent();
            LoadSources(sources);
        }

        void LoadSources(List<Uri> sources)
        {
            // A null list leaves the page with no web views.
            if (sources != null)
            {
                foreach (var s in sources)
                {
                    var web = GetWebView();
                    // AbsoluteUri works only on absolute addresses; a relative Uri throws
                    // InvalidOperationException here.
                    web.Source = new UrlWebViewSource { Url = s.AbsoluteUri };
                    WebViewLayout.Children.Add(web);
                }
            }
        }

        /// <summary>
        /// Adds a new view below any existing ones rather than replacing their content.
        /// </summary>
        public void LoadHtml(string source)
        {
            var web = GetWebView();

            web.Source = new HtmlWebViewSource
            {
                Html = source
            };

            WebViewLayout.Children.Add(web);
        }

        WebView GetWebView()
        {
            // Each call overwrites the field, so earlier views stay in the layout but are no
            // longer referenced by it.
            this.webview = new WebView();
            this.webview.HorizontalOptions = LayoutOptions.FillAndExpand;
            this.webview.VerticalOptions = LayoutOptions.FillAndExpand;

            return this.webview;
        }
    }
}
