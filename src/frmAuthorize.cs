/*
 * Runs a platform's human verification in an embedded browser. RefreshHtml probes the page with a
 * web request before navigating. The Navigating handler intercepts the callback, stores its token
 * and ends the dialog.
 */
using System;
using System.Net;
using System.Web;
using System.Windows.Forms;

namespace Torvoza.Kingshop.Web
{
    /// <summary>
    /// 平台人工验证窗口：浏览器打开验证页，验证通过后页面转到带 client_code 的回调地址，
    /// 从回调地址取出 verifyAuthToken 放入 strAuthCode 并以 OK 关闭
    /// </summary>
    public class frmAuthorize : Form
    {
        private readonly WebBrowser webBrowser = new WebBrowser();

        /// <summary>
        /// 验证通过后取得的 verifyAuthToken
        /// </summary>
        public string strAuthCode { get; private set; }

        public frmAuthorize()
        {
            Text = "拼多多人工验证";
            Width = 900;
            Height = 700;
            StartPosition = FormStartPosition.CenterScreen;
            webBrowser.Dock = DockStyle.Fill;
            webBrowser.ScriptErrorsSuppressed = true;
            webBrowser.Navigating += webBrowser_Navigating;
            Controls.Add(webBrowser);
        }

        /// <summary>
        /// 打开验证页；页面打不开（无网络、地址错误、超时）时返回 false
        /// </summary>
        public bool RefreshHtml(string url)
        {
            try
            {
                WebRequest request = WebRequest.Create(url);
                request.Timeout = 15000;
                // The response is only opened and disposed. It proves the page answers within 15
                // seconds, so a caller can skip showing the form when this returns false.
                using (request.GetResponse())
                {
                }
            }
            catch (Exception)
            {
                return false;
            }
            webBrowser.Navigate(url);
            return true;
        }

        private void webBrowser_Navigating(object sender, WebBrowserNavigatingEventArgs e)
        {
            if (e.Url == null || !e.Url.Query.Contains("client_code"))
            {
                return;
            }
            // Cancelling keeps the browser off the callback address. A callback without
            // verifyAuthToken still closes with OK but leaves strAuthCode null.
            e.Cancel = true;
            strAuthCode = HttpUtility.ParseQueryString(e.Url.Query)["verifyAuthToken"];
            DialogResult = DialogResult.OK;
        }
    }
}
