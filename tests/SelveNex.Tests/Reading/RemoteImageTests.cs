/*
 * Drives RemoteMailImageLoader through an in-process HttpMessageHandler that answers from a table
 * of URLs and records each request, so the tests see exactly which addresses the loader asked for.
 * They check that an allowed image comes back with its content type and pixel count, and that
 * redirects are followed only to allowed addresses. They also check that oversized, mislabelled,
 * missing or slow answers come back as null. DecodedPixelCount is also called directly on
 * hand-built headers.
 */
using System.Net;
using System.Text;
using SelveNex.Reading;

namespace SelveNex.Tests.Reading;

/// <summary>
/// The remote image loader. HtmlMailDocument builds its page with the reader's WPF colours, so
/// documents can't be made here; the loader's fetch and limits run on their own.
/// </summary>
public sealed class RemoteImageTests
{
    const string Remote = "https://images.example.net/banner.png";

    /// <summary>
    /// Builds 33 bytes that open like a PNG header, with width and height written big-endian at
    /// offsets 16 and 20 and the rest left zero.
    /// </summary>
    static byte[] Png(int width, int height)
    {
        var bytes = new byte[33];
        new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 0x1a, 10, 0, 0, 0, 13, (byte)'I', (byte)'H', (byte)'D', (byte)'R' }.CopyTo(bytes, 0);
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(bytes.AsSpan(16), width);
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(bytes.AsSpan(20), height);
        return bytes;
    }

    [Fact]
    public async Task AnAllowedImageIsFetchedThroughItsHandlerAndFollowedAcrossARedirect()
    {
        var handler = new ServingHandler
        {
            ["https://images.example.net/track?id=1"] = () => Redirect("/banner.png"),
            [Remote] = () => Image(Png(600, 200), "image/PNG"),
        };
        using var loader = new RemoteMailImageLoader(handler, 2, TimeSpan.FromSeconds(5));

        var image = await loader.FetchAsync(new Uri("https://images.example.net/track?id=1"), default);

        Assert.NotNull(image);
        Assert.Equal(Png(600, 200), image.Bytes);
        // The handler sent "image/PNG"; the loader returns it lower-cased.
        Assert.Equal("image/png", image.ContentType);
        // 600 × 200 = 120,000 pixels.
        Assert.Equal(120_000, image.DecodedPixels);
        // The relative Location "/banner.png" resolves against the track URL to Remote, and both
        // requests are recorded in order.
        Assert.Equal(new[] { "https://images.example.net/track?id=1", Remote }, handler.Requests);
    }

    [Fact]
    public async Task LocalAndPrivateAddressesAreNeverRequested()
    {
        // Refused: loopback, private and link-local IPv4, IPv6 loopback, link-local and
        // unique-local, an IPv4-mapped loopback, localhost names, non-HTTP schemes and a URL with
        // user info.
        foreach (var refused in new[] { "http://127.0.0.1/a.png", "http://10.1.2.3/a.png", "http://172.20.0.1/a.png",
                     "http://192.168.1.10/a.png", "http://169.254.169.254/a.png", "http://[::1]/a.png", "http://[fe80::1]/a.png",
                     "http://[fd00::1]/a.png", "http://[::ffff:127.0.0.1]/a.png", "http://localhost/a.png", "http://printer.localhost/a.png",
                     "ftp://images.example.net/a.png", "https://user@images.example.net/a.png", "file:///tmp/a.png" })
            Assert.False(RemoteMailImageLoader.IsAllowedAddress(new Uri(refused)), refused);
        Assert.True(RemoteMailImageLoader.IsAllowedAddress(new Uri("http://93.184.216.34/a.png")));
        Assert.True(RemoteMailImageLoader.IsAllowedAddress(new Uri("http://172.32.0.1/a.png")));

        // A public image that redirects into the local network is not followed.
        var handler = new ServingHandler { [Remote] = () => Redirect("http://127.0.0.1:8080/admin.png") };
        using var loader = new RemoteMailImageLoader(handler, 1, TimeSpan.FromSeconds(5));
        // The loopback redirect target and the private address are rejected before any request is
        // sent, which Requests shows by holding only Remote.
        Assert.Null(await loader.FetchAsync(new Uri(Remote), default));
        Assert.Null(await loader.FetchAsync(new Uri("http://192.168.1.10/a.png"), default));
        Assert.Equal(new[] { Remote }, handler.Requests);
    }

    [Fact]
    public async Task OversizedMislabelledMissingOrSlowImagesAreRefused()
    {
        var gate = new TaskCompletionSource<HttpResponseMessage>();
        // Each answer breaks one rule: too many pixels, more bytes than MaximumImageBytes, a body
        // that is not the declared type, a refused type, and a 404.
        var handler = new ServingHandler
        {
            // 10,000 x 10,000 pixels is past the 64 million a page may decode.
            ["https://a.example.net/huge.png"] = () => Image(Png(10_000, 10_000), "image/png"),
            ["https://a.example.net/heavy.png"] = () => Image([.. Png(10, 10), .. new byte[RemoteMailImageLoader.MaximumImageBytes]], "image/png"),
            ["https://a.example.net/fake.png"] = () => Image(Encoding.UTF8.GetBytes("<html>not an image</html>"), "image/png"),
            ["https://a.example.net/svg.png"] = () => Image(Png(10, 10), "image/svg+xml"),
            ["https://a.example.net/gone.png"] = () => new HttpResponseMessage(HttpStatusCode.NotFound),
        };
        using var loader = new RemoteMailImageLoader(handler, 2, TimeSpan.FromSeconds(5));
        // Every address in the table is tried, so every answer above must be refused.
        foreach (var address in handler.Addresses)
            Assert.Null(await loader.FetchAsync(new Uri(address), default));

        // The handler waits 30 s while the loader allows 200 ms; the delay takes the cancellation
        // token, so the request is abandoned and the test does not wait it out.
        var slow = new ServingHandler { Delay = TimeSpan.FromSeconds(30), [Remote] = () => Image(Png(1, 1), "image/png") };
        using var impatient = new RemoteMailImageLoader(slow, 1, TimeSpan.FromMilliseconds(200));
        Assert.Null(await impatient.FetchAsync(new Uri(Remote), default));

        // 10,000 × 10,000 = 100,000,000, the count that put huge.png over the page limit.
        Assert.Equal(100_000_000, RemoteMailImageLoader.DecodedPixelCount(Png(10_000, 10_000), "image/png"));
        // PNG bytes declared as GIF give 0.
        Assert.Equal(0, RemoteMailImageLoader.DecodedPixelCount(Png(10, 10), "image/gif"));
        // A zero dimension gives 0.
        Assert.Equal(0, RemoteMailImageLoader.DecodedPixelCount(Png(0, 10), "image/png"));
        Assert.Equal(50, RemoteMailImageLoader.DecodedPixelCount([.. "GIF89a"u8, 10, 0, 5, 0, 0, 0, 0], "image/gif"));
        byte[] jpeg = [0xff, 0xd8, 0xff, 0xe0, 0, 4, 0, 0, 0xff, 0xc2, 0, 11, 8, 0, 30, 0, 40, 1, 1, 0x11, 0];
        // The declared type matches regardless of case.
        Assert.Equal(1200, RemoteMailImageLoader.DecodedPixelCount(jpeg, "IMAGE/JPEG"));
    }

    static HttpResponseMessage Image(byte[] bytes, string type) =>
        new(HttpStatusCode.OK) { Content = new ByteArrayContent(bytes) { Headers = { ContentType = new(type) } } };

    static HttpResponseMessage Redirect(string location) =>
        new(HttpStatusCode.Found) { Headers = { Location = new Uri(location, UriKind.RelativeOrAbsolute) } };

    /// <summary>Answers for the remote hosts a message names, which this machine cannot reach.</summary>
    sealed class ServingHandler : HttpMessageHandler
    {
        readonly Dictionary<string, Func<HttpResponseMessage>> _answers = [];
        internal List<string> Requests { get; } = [];
        internal IEnumerable<string> Addresses => _answers.Keys;
        internal TimeSpan Delay { get; init; }
        /// <summary>
        /// The set-only indexer lets the object initializers above fill the answer table.
        /// </summary>
        internal Func<HttpResponseMessage> this[string address] { set => _answers[address] = value; }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            var address = request.RequestUri!.AbsoluteUri;
            // Requests is locked because SendAsync may run for several requests at once.
            lock (Requests) Requests.Add(address);
            await Task.Delay(Delay, token);
            // Any address not in the table gets 404 Not Found.
            return _answers.TryGetValue(address, out var answer) ? answer() : new HttpResponseMessage(HttpStatusCode.NotFound);
        }
    }
}
