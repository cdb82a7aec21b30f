/*
 * Checks the Detector end to end against the HTTP inference server, which runs in the test
 * process. The server is started once for the test class by ServerFixture and stopped when the
 * fixture is disposed. Each test builds a synthetic 240 x 320 image holding two uniform rectangles
 * and calls one Detector method. It then compares the sorted boxes as text and probes single bytes
 * of the returned image. The server thresholds gray at 127, so both rectangles are found. A score
 * threshold of 0.8 keeps only A.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OpenCvSharp;
using Stubs;
using Xunit;

namespace OpenCvSharpExtext.Tests
{
    /// <summary>
    /// xUnit creates this once for every test class that declares
    /// IClassFixture&lt;ServerFixture&gt;, and disposes it after that class's tests.
    /// </summary>
    public class ServerFixture : IDisposable
    {
        /// <summary>
        /// This differs from the server's default port of 8866.
        /// </summary>
        public const string Url = "http://127.0.0.1:18866/";
        InferenceServer server = new InferenceServer(Url);

        public ServerFixture()
        {
            server.Start();
        }

        public void Dispose()
        {
            server.Stop();
        }
    }

    // Through the real Detector and the stand-in server, in this process.
    public class DetectorTests : IClassFixture<ServerFixture>
    {
        const int H = 240, W = 320;
        // Blob A: x 48, y 96, 64 x 48, gray 255 (score 1.00); blob B: x 208, y 160, 64 x 48, gray 160 (score 0.63).
        const string BoxA = "48 96 64 48 0 1.00", BoxB = "208 160 64 48 0 0.63";
        Detector detector = new Detector(10000, ServerFixture.Url);

        /// <summary>
        /// Pixels are row-major with channels interleaved, at index (y*W + x)*c + k. Every channel
        /// gets the same value, so the 3-channel image converts to the same gray levels. Everything
        /// outside the two rectangles stays 0.
        /// </summary>
        static byte[] Image(int c)
        {
            byte[] pixels = new byte[H * W * c];
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                    for (int k = 0; k < c; k++)
                    {
                        // Blob A covers columns 48 to 111 and rows 96 to 143. Blob B covers
                        // columns 208 to 271 and rows 160 to 207.
                        if (x >= 48 && x < 112 && y >= 96 && y < 144)
                            pixels[(y * W + x) * c + k] = 255;
                        if (x >= 208 && x < 272 && y >= 160 && y < 208)
                            pixels[(y * W + x) * c + k] = 160;
                    }
            return pixels;
        }

        static string[] Boxes(List<BoundingBox> boxes)
        {
            // The boxes are sorted by string length and then by text, so the result does not
            // depend on the order in which contours are found. BoxA is 18 characters and BoxB is
            // 20, so A always comes first.
            return boxes.Select(b => String.Format("{0} {1} {2} {3} {4} {5:f2}", b.x, b.y, b.w, b.h, b.obj_id, b.prob)).OrderBy(s => s.Length).ThenBy(s => s).ToArray();
        }

        [Fact]
        public void DetectRawBytesFiltersByThreshAndDrawsInColor()
        {
            var boxes = detector.DetectRawBytes(Image(1), out byte[] bytesOut, H, W, 1, 0.8f, "white");
            Assert.Equal(new[] { BoxA }, Boxes(boxes));
            // Row 120 lies inside A's rows, and column 47 is background just left of A. A value of
            // 255 there can only come from the drawn box.
            Assert.Equal(255, bytesOut[120 * W + 47]);  // A's left edge, drawn white.
            // Column 207 is background just left of B. It is still 0 because B's score of 0.63 is
            // under 0.8.
            Assert.Equal(0, bytesOut[184 * W + 207]);  // B's left edge: under thresh, not drawn.
        }

        [Fact]
        public void DetectRawBytesOfColorImageGivesGrayBytes()
        {
            var boxes = detector.DetectRawBytes(Image(3), out byte[] bytesOut, H, W, 3, 0.8f, "white");
            Assert.Equal(new[] { BoxA }, Boxes(boxes));
            // A colour input still yields one byte per pixel.
            Assert.Equal(H * W, bytesOut.Length);
            Assert.Equal(255, bytesOut[120 * W + 47]);
        }

        [Fact]
        public void DetectMmapBytesDrawsEveryBoxBlack()
        {
            var boxes = detector.DetectMmapBytes(Image(1), out byte[] bytesOut, H, W, 1);
            Assert.Equal(new[] { BoxA, BoxB }, Boxes(boxes));
            // Column 49 held A's 255, so 0 here shows the black outline is drawn at least two
            // pixels wide.
            Assert.Equal(0, bytesOut[120 * W + 49]);  // Inside A's left edge, was 255.
            Assert.Equal(0, bytesOut[184 * W + 209]);  // Inside B's left edge, was 160.
        }

        [Fact]
        public void DetectMmapBytesWithFontFiltersByThresh()
        {
            var boxes = detector.DetectMmapBytesWithFont(Image(1), out byte[] bytesOut, H, W, 1, "fontTag", 1, 2, "black", 0.8f);
            Assert.Equal(new[] { BoxA }, Boxes(boxes));
            Assert.Equal(0, bytesOut[120 * W + 48]);
            // B's first column keeps its input value of 160, because B is filtered out by the 0.8
            // threshold.
            Assert.Equal(160, bytesOut[184 * W + 208]);
        }

        [Fact]
        public void DetectMmapBytesWithColorFontKeepsThreeChannels()
        {
            var boxes = detector.DetectMmapBytesWithColorFont(Image(3), out byte[] bytesOut, H, W, 3, "colorTag", 1, 2, "red", 0.8f);
            Assert.Equal(new[] { BoxA }, Boxes(boxes));
            Assert.Equal(H * W * 3, bytesOut.Length);
            // This is the byte offset of pixel (row 120, column 47) in the 3-channel layout:
            // (120*320 + 47)*3 = 115341.
            int i = (120 * W + 47) * 3;
            Assert.Equal(new byte[] { 0, 0, 255 }, new[] { bytesOut[i], bytesOut[i + 1], bytesOut[i + 2] });  // Red, as BGR.
            // The third byte is the red channel in BGR order. It is 0 left of B, so B was not
            // drawn.
            Assert.Equal(0, bytesOut[(184 * W + 207) * 3 + 2]);
        }

        [Fact]
        public void DetectMmapBytesWithoutOutbytesFiltersByThresh()
        {
            Assert.Equal(new[] { BoxA }, Boxes(detector.DetectMmapBytesWithoutOutbytes(Image(3), H, W, 3, "plainTag", 0.8f)));
        }

        [Fact]
        public void DetectMmapGrayBytesLeavesImageAsItIs()
        {
            var boxes = detector.DetectMmapGrayBytes(Image(1), out byte[] bytesOut, H, W, 1, "grayTag");
            Assert.Equal(new[] { BoxA, BoxB }, Boxes(boxes));
            // The output equals a freshly built input, so nothing is drawn.
            Assert.Equal(Image(1), bytesOut);
        }

        [Fact]
        public void DrawBBoxesDrawsEachBoxInAskedColor()
        {
            // The Mat is filled with BGR 10, 20, 30 so that untouched pixels can be told apart
            // from drawn ones.
            using (Mat mat = new Mat(H, W, MatType.CV_8UC3, new Scalar(10, 20, 30)))
            {
                var box = new BoundingBox { x = 48, y = 96, w = 64, h = 48, obj_id = 1, prob = 0.9f };
                detector.DrawBBoxes(mat, new List<BoundingBox> { box }, 1, 2, "red");
                // At takes row then column, so (120, 48) lies on the box's left edge at x 48.
                Assert.Equal(new Vec3b(0, 0, 255), mat.At<Vec3b>(120, 48));  // On the left edge.
                Assert.Equal(new Vec3b(10, 20, 30), mat.At<Vec3b>(120, 80));  // Well inside.
            }
        }

        [Fact]
        public void ChannelCountIsCheckedBeforeAnyRequest()
        {
            byte[] bytesOut;
            Assert.Equal("Image channel(s) must be 1 or 3.", Assert.Throws<Exception>(() => detector.DetectRawBytes(Image(2), out bytesOut, H, W, 2)).Message);
            Assert.Equal("Image channel(s) must be 1 or 3.", Assert.Throws<Exception>(() => detector.DetectMmapBytes(Image(2), out bytesOut, H, W, 2)).Message);
            Assert.Equal("Image channel(s) must be 1 or 3.", Assert.Throws<Exception>(() => detector.DetectMmapBytesWithFont(Image(2), out bytesOut, H, W, 2)).Message);
            Assert.Equal("Image channel(s) must be 1 or 3.", Assert.Throws<Exception>(() => detector.DetectMmapBytesWithColorFont(Image(2), out bytesOut, H, W, 2)).Message);
            // The gray-only method rejects 3 channels with its own message.
            Assert.Equal("Image channel(s) must be 1.", Assert.Throws<Exception>(() => detector.DetectMmapGrayBytes(Image(3), out bytesOut, H, W, 3)).Message);
        }

        [Fact]
        public void UnservedPathThrowsRequestError()
        {
            // The server answers 404 for any path other than /predict/broken_detection. The
            // Detector is expected to report this with the status name NotFound.
            var lost = new Detector(10000, ServerFixture.Url, "predict/other");
            byte[] bytesOut;
            Assert.Equal("request error code: NotFound", Assert.Throws<Exception>(() => lost.DetectRawBytes(Image(1), out bytesOut, H, W)).Message);
            Assert.Equal("request error code: NotFound", Assert.Throws<Exception>(() => lost.DetectMmapBytes(Image(1), out bytesOut, H, W)).Message);
        }
    }
}
