/*
 * Checks that switching the shared LanguageManager between English and Chinese changes the caption
 * returned for a key and notifies listeners.
 */
using System.Collections.Generic;
using System.Globalization;
using ABSClient.utils;
using Xunit;

namespace ABSClient.Tests
{
    public class LanguageManagerTests
    {
        [Fact]
        public void ChangeLanguageSwitchesCaptionsAndTellsTheView()
        {
            LanguageManager manager = LanguageManager.Instance;
            var raised = new List<string>();
            manager.PropertyChanged += (s, e) => raised.Add(e.PropertyName);

            manager.ChangeLanguage(new CultureInfo("en"));
            Assert.Equal("Change language", manager["ChangeLanguage"]);

            // Switching back last leaves the shared instance in its default zh-CN culture.
            manager.ChangeLanguage(new CultureInfo("zh-CN"));
            Assert.Equal("切换语言", manager["ChangeLanguage"]);

            // Each switch raises exactly one "Item[]" change.
            Assert.Equal(new[] { "Item[]", "Item[]" }, raised);
        }
    }
}
