/*
 * Checks that adding a header through SmtpMessageEditor.Apply leaves the existing header bytes
 * unchanged. The message is Latin-1, so ü and ß are single bytes that are not valid UTF-8 and
 * would change if the message passed through UTF-8 text; the new header must land after the last
 * header line, before the blank line.
 */
using System.Text;
using Evribex.Protocols.Smtp.Filters;
using Xunit;

namespace Evribex.Tests.Protocols;

/// <summary>A filter's header edit, applied the way the SMTP filter pipeline applies it.</summary>
public sealed class SmtpMessageEditorTests
{
    [Fact]
    public void AddedHeader_KeepsRawLatin1HeaderBytes()
    {
        var latin1 = Encoding.Latin1.GetBytes("Subject: Gr\u00fc\u00dfe\r\nFrom: a@example.test\r\n\r\nbody\r\n");
        var edits = new SmtpMessageEdits();
        edits.Headers.Add(new HeaderEdit(HeaderEditKind.Add, "X-Filtered", "yes"));

        var edited = SmtpMessageEditor.Apply(latin1, edits);

        Assert.Equal(Encoding.Latin1.GetBytes("Subject: Gr\u00fc\u00dfe\r\nFrom: a@example.test\r\nX-Filtered: yes\r\n\r\nbody\r\n"), edited);
    }
}
