/*
 * Reads an image, flattens its pixels to bytes and runs each Detector entry point on them against
 * an inference server started in this process. For each call it prints the boxes found and, where
 * the call returns image bytes, saves those bytes as a PNG in the output folder. The server is
 * started before any detection and stopped only after the image Mat is disposed. The boxes from
 * the call without output bytes are reused at the end to draw onto the loaded image itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using OpenCvSharp;
using OpenCvSharpExtext;

namespace Example
{
    class Program
    {
        // Usage: Example.exe <image> <output folder>
        static void Main(string[] args)
        {
            var server = new Stubs.InferenceServer();  // Stand-in for the model server, in this process.
            server.Start();
            Directory.CreateDirectory(args[1]);
            using (Mat image = Cv2.ImRead(args[0], ImreadModes.Unchanged))
            {
                int h = image.Rows, w = image.Cols, c = image.Channels();
                // Reshape(1) views the pixels as one channel per column, so GetArray yields h*w*c
                // bytes in row-major order with each pixel's channels side by side.
                image.Reshape(1).GetArray(out byte[] pixels);
                var detector = new Detector();
                byte[] bytesOut;

                // Each call draws on the bytes it is given: hand each a fresh copy.
                Show("DetectRawBytes", detector.DetectRawBytes((byte[])pixels.Clone(), out bytesOut, h, w, c), bytesOut, h, w, 1, args[1]);
                Show("DetectMmapBytes", detector.DetectMmapBytes((byte[])pixels.Clone(), out bytesOut, h, w, c), bytesOut, h, w, 1, args[1]);
                Show("DetectMmapBytesWithFont", detector.DetectMmapBytesWithFont((byte[])pixels.Clone(), out bytesOut, h, w, c), bytesOut, h, w, 1, args[1]);
                // The three calls above are saved as one-channel images. This one is saved with c
                // channels, since it returns colour bytes for a colour input.
                Show("DetectMmapBytesWithColorFont", detector.DetectMmapBytesWithColorFont((byte[])pixels.Clone(), out bytesOut, h, w, c, color: "red"), bytesOut, h, w, c, args[1]);
                // No output bytes come back from this call, so Show only prints its boxes. The
                // list is kept for DrawBBoxes below.
                List<BoundingBox> boxes = detector.DetectMmapBytesWithoutOutbytes(pixels, h, w, c);
                Show("DetectMmapBytesWithoutOutbytes", boxes, null, h, w, c, args[1]);
                // The gray-only method throws for any channel count but 1, so it is not called
                // otherwise.
                if (c == 1)
                    Show("DetectMmapGrayBytes", detector.DetectMmapGrayBytes((byte[])pixels.Clone(), out bytesOut, h, w), bytesOut, h, w, 1, args[1]);
                else
                    Console.WriteLine("DetectMmapGrayBytes: skipped, the input has 3 channels (gray only).");
                // The boxes are drawn into image in place. Show therefore gets null, and the image
                // is saved separately below.
                detector.DrawBBoxes(image, boxes, color: "black");
                Show("DrawBBoxes", boxes, null, h, w, c, args[1]);
                Cv2.ImWrite(Path.Combine(args[1], "DrawBBoxes.png"), image);
            }
            server.Stop();
        }

        /// <summary>
        /// Each box is printed as x, y, width, height, category id and score to two decimals. Bytes
        /// are wrapped as an h x w Mat and written to name.png. For example, h 240, w 320 and c 1
        /// needs 76800 bytes.
        /// </summary>
        static void Show(string name, List<BoundingBox> boxes, byte[] bytesOut, int h, int w, int c, string folder)
        {
            Console.WriteLine(String.Format("{0}: {1} box(es)", name, boxes.Count));
            foreach (var box in boxes)
                Console.WriteLine(String.Format("  {0} {1} {2} {3} {4} {5:f2}", box.x, box.y, box.w, box.h, box.obj_id, box.prob));
            if (bytesOut == null)
                return;
            // Any channel count other than 3 is treated as one channel.
            using (Mat output = Mat.FromPixelData(h, w, c == 3 ? MatType.CV_8UC3 : MatType.CV_8UC1, bytesOut))
            {
                Cv2.ImWrite(Path.Combine(folder, name + ".png"), output);
            }
        }
    }
}
