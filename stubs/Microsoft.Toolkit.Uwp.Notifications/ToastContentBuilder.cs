// Stand-in for Windows' toast platform: Microsoft.Toolkit.Uwp.Notifications needs
// Microsoft.Windows.SDK.Contracts for net48, which is not served here, and the toast platform does
// not exist off Windows. Show writes the toast's texts to standard output.
using System;
using System.Collections.Generic;

namespace Microsoft.Toolkit.Uwp.Notifications
{
    public class ToastContentBuilder
    {
        private readonly List<string> texts = new List<string>();

        public ToastContentBuilder AddArgument(string key, string value)
        {
            return this;
        }

        public ToastContentBuilder AddText(string text)
        {
            texts.Add(text);
            return this;
        }

        public void Show()
        {
            Console.WriteLine("Toast: " + string.Join(" | ", texts));
        }
    }
}
