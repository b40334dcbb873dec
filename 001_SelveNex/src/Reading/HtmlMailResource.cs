/*
 * Carries a mail resource's raw bytes, content type and decoded pixel count.
 */
namespace SelveNex.Reading;

internal sealed record HtmlMailResource(byte[] Bytes, string ContentType, long DecodedPixels = 0);
