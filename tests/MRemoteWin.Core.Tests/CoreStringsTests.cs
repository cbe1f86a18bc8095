/*
 * Checks that RfbFailure messages come from CoreStrings in the current UI culture, switching
 * between Turkish and English texts. The previous culture is restored in finally, so later code on
 * the same thread runs in its old culture.
 */
using System.Globalization;
using MRemoteWin.Core;

namespace MRemoteWin.Core.Tests;

public class CoreStringsTests
{
    [Fact]
    public void MessagesFollowTheUiLanguage()
    {
        var before = CultureInfo.CurrentUICulture;
        try
        {
            CultureInfo.CurrentUICulture = new CultureInfo("tr-TR");
            Assert.Equal("VNC sunucusu bağlantıyı reddetti: meşgul", new RfbFailure(RfbFailureKind.Refused, "meşgul").Message);
            CultureInfo.CurrentUICulture = new CultureInfo("en-US");
            Assert.Equal("The VNC server refused the connection: busy", new RfbFailure(RfbFailureKind.Refused, "busy").Message);
        }
        finally
        {
            CultureInfo.CurrentUICulture = before;
        }
    }
}
