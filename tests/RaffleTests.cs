/*
 * Tests the raffle bridge's loopback HTTP server as reached by a browser source. Its base address
 * is read from the script the controller gave the live page, as listed by the WebView2 port. Draws
 * and view settings are sent as messages from the live page. Results are read back through the
 * event, ack and status endpoints, which keep state across these tests.
 */
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using Xunit;

/// <summary>
/// The raffle bridge as the controller attaches it: draws come from the admin view's live page and
/// reach the browser source on loopback.
/// </summary>
public class RaffleTests
{
    /// <summary>
    /// A 32-character hex client id. A non-hex id such as XYZ is answered with 400.
    /// </summary>
    private const string Client = "0123456789abcdef0123456789abcdef";

    private static string Source()
    {
        Controller.Say("");
        // Captures the base address up to the slash after the 32-hex-digit token, so endpoint
        // names can be appended. No match gives an empty string.
        return Regex.Match(Ui.Views(), "ZalviriaRaffleSourceUrl=\"(http://127.0.0.1:18797/[0-9a-f]{32}/)index.html").Groups[1].Value;
    }

    private static HttpResponseMessage Get(string url)
    {
        // The response is read after the client is disposed. This works because GetAsync buffers
        // the content by default.
        using (var http = new HttpClient()) return http.GetAsync(url).Result;
    }

    private static string Event(string source, string client = Client)
    {
        return Get(source + "event?client=" + client).Content.ReadAsStringAsync().Result;
    }

    [Fact]
    public void DrawIsPublishedAndAcknowledged()
    {
        string source = Source();
        Assert.Contains("\"data\":{\"clear\":true}", Event(source));
        Controller.Say("zalviria-raffle:{\"number\":7,\"rank\":1,\"created\":true,\"slot777\":true,\"draw_id\":\"d1\"}");
        Assert.Contains("\"number\":7", Event(source));
        // The acknowledgement must name the draw just published, d1. The status endpoint then
        // reports it.
        Assert.Equal(HttpStatusCode.OK, Get(source + "ack?client=" + Client + "&draw=d1").StatusCode);
        Assert.Contains("\"ack\":\"d1\"", Get(source + "status").Content.ReadAsStringAsync().Result);
        Controller.Say("zalviria-raffle:{\"clear\":true}");
        Assert.Contains("\"data\":{\"clear\":true}", Event(source));
    }

    [Fact]
    public void RejectedDrawsChangeNothing()
    {
        string source = Source();
        Controller.Say("zalviria-raffle:{\"clear\":true}");
        // A draw is rejected when its number is 0, when its rank is 4, when slot777 is missing, or
        // when it is sent from the overlay page rather than the live page. After these, the state
        // is still the clear sent first.
        Controller.Say("zalviria-raffle:{\"number\":0,\"rank\":1,\"created\":true,\"slot777\":true}");
        Controller.Say("zalviria-raffle:{\"number\":5,\"rank\":4,\"created\":true,\"slot777\":true}");
        Controller.Say("zalviria-raffle:{\"number\":5,\"rank\":1,\"created\":true}");
        Ui.Play("message", "zalviria-raffle:{\"number\":5,\"rank\":1,\"created\":true,\"slot777\":true}", "https://broadcast.example/live-overlay.html");
        Assert.Contains("\"data\":{\"clear\":true}", Event(source));
    }

    [Fact]
    public void ViewSettingsAreClamped()
    {
        string source = Source();
        Controller.Say("zalviria-raffle-view:{\"width\":300,\"height\":2000,\"opacity\":10}");
        // Out-of-range values are clamped rather than refused: a width of 300 becomes 400, a
        // height of 2000 becomes 1400 and an opacity of 10 becomes 35.
        Assert.Contains("\"width\":400,\"height\":1400,\"opacity\":35", Event(source));
    }

    [Fact]
    public void SourceRefusesStrangersAndWrongRequests()
    {
        string source = Source();
        // An unknown token and an encoded parent path both give 404, a malformed client gives 400,
        // and an ack for a draw other than the current d2 gives 409. A Host header naming another
        // host gives 403.
        Assert.Equal(HttpStatusCode.NotFound, Get("http://127.0.0.1:18797/" + new string('0', 32) + "/index.html").StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, Get(source + "..%2Fsecret.html").StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, Get(source + "event?client=XYZ").StatusCode);
        Controller.Say("zalviria-raffle:{\"number\":9,\"rank\":2,\"created\":true,\"slot777\":true,\"draw_id\":\"d2\"}");
        Assert.Equal(HttpStatusCode.Conflict, Get(source + "ack?client=" + Client + "&draw=other").StatusCode);
        using (var http = new HttpClient())
        {
            var request = new HttpRequestMessage(HttpMethod.Get, source + "status");
            request.Headers.Host = "evil.example:18797";
            Assert.Equal(HttpStatusCode.Forbidden, http.SendAsync(request).Result.StatusCode);
        }
    }

    [Fact]
    public void SecondClientIsRefusedWhileTheFirstPolls()
    {
        string source = Source();
        // The first client to poll is accepted, and a second id is refused while the first is
        // still polling.
        Assert.Contains("\"accepted\":true", Event(source));
        Assert.Contains("\"accepted\":false", Event(source, "ffffffffffffffffffffffffffffffff"));
    }
}
