using System.Linq;
using Xamarin.Forms;

namespace LanriRa.Libs.EntryAccept
{
    /// <summary>
    /// Shared part of the entry filters below: on each text change the new text loses every
    /// character isAccepted rejects. Writing the filtered text back raises TextChanged once more,
    /// and that second pass finds nothing to remove.
    /// </summary>
    public abstract class AcceptChars : Behavior<Entry>
    {
        protected override void OnAttachedTo(Entry entry)
        {
            entry.TextChanged += Entry_TextChanged;
            base.OnAttachedTo(entry);
        }
        protected override void OnDetachingFrom(Entry entry)
        {
            entry.TextChanged -= Entry_TextChanged;
            base.OnDetachingFrom(entry);
        }
        protected abstract bool isAccepted(char c);
        /// <summary>
        /// Returns the text the entry should show instead of newText.
        /// </summary>
        protected virtual string check(string oldText, string newText)
        {
            return new string(newText.Where(isAccepted).ToArray());
        }
        private void Entry_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (string.IsNullOrEmpty(e.NewTextValue))
                return;
            string text = check(e.OldTextValue, e.NewTextValue);
            if (text != e.NewTextValue)
                ((Entry)sender).Text = text;
        }
    }
    /// <summary>
    /// English letters and digits only (user names, passcodes); letters of other alphabets are
    /// removed too.
    /// </summary>
    public class EnglishChar : AcceptChars
    {
        protected override bool isAccepted(char c)
        {
            return (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9');
        }
    }
    /// <summary>
    /// Printable ASCII from '!' to '~': no spaces and no letters of other alphabets.
    /// </summary>
    public class PasswordChar : AcceptChars
    {
        protected override bool isAccepted(char c)
        {
            return c >= '!' && c <= '~';
        }
    }
    /// <summary>
    /// The digits 0-9 only, so digits of other scripts are removed as well.
    /// </summary>
    public class Number : AcceptChars
    {
        protected override bool isAccepted(char c)
        {
            return c >= '0' && c <= '9';
        }
    }
    /// <summary>
    /// Digits and dots only. A change that would give more than four parts, or a part longer than
    /// three digits, is undone and the entry goes back to its old text.
    /// </summary>
    public class IPrecognizer : AcceptChars
    {
        protected override bool isAccepted(char c)
        {
            return (c >= '0' && c <= '9') || c == '.';
        }
        protected override string check(string oldText, string newText)
        {
            string text = base.check(oldText, newText);
            var parts = text.Split('.');
            if (parts.Length > 4 || parts.Any(m => m.Length > 3))
                return oldText ?? "";
            return text;
        }
    }
}
