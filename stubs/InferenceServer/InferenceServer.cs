// Stand-in for the real defect-detection model server, which cannot be had here.
// It serves the same HTTP contract as Detector calls it, but instead of a model it
// finds bright regions with OpenCvSharp: gray, threshold at 127, external contours;
// each contour is one box with category 0 and score = mean gray inside it / 255.
// Under Mono a named memory-mapped file is seen only in its own process, so this
// server runs in the caller's process.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OpenCvSharp;

namespace Stubs
{
    public class InferenceServer
    {
        HttpListener listener = new HttpListener();

        public InferenceServer(string prefix = "http://127.0.0.1:8866/")
        {
            listener.Prefixes.Add(prefix);
        }

        public void Start()
        {
            listener.Start();
            var thread = new Thread(Serve);
            thread.IsBackground = true;
            thread.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (HttpListenerException)
                {
                    return;  // Stopped.
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                var response = context.Response;
                try
                {
                    if (context.Request.HttpMethod == "POST" && context.Request.Url.AbsolutePath == "/predict/broken_detection")
                    {
                        string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                        byte[] answer = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(Predict(JObject.Parse(body))));
                        response.ContentType = "application/json";
                        response.OutputStream.Write(answer, 0, answer.Length);
                    }
                    else
                    {
                        response.StatusCode = 404;
                    }
                }
                catch (Exception)
                {
                    response.StatusCode = 500;
                }
                response.Close();
            }
        }

        static object Predict(JObject request)
        {
            // Inline images: {"data": [base64 JPEG, ...]} -> {"results": [[boxes], ...]}.
            if (request["data"] != null)
            {
                var results = new List<object>();
                foreach (var base64 in request["data"])
                {
                    using (Mat image = Cv2.ImDecode(Convert.FromBase64String((string)base64), ImreadModes.Unchanged))
                    {
                        results.Add(Detect(image));
                    }
                }
                return new { results = results };
            }
            // Shared memory: {"tag", "height", "width", "channels"} -> [boxes].
            int h = int.Parse((string)request["height"]);
            int w = int.Parse((string)request["width"]);
            int c = int.Parse((string)request["channels"]);
            byte[] pixels = new byte[h * w * c];
            using (var mmapFile = MemoryMappedFile.OpenExisting((string)request["tag"]))
            {
                using (var stream = mmapFile.CreateViewStream(0, pixels.Length))
                {
                    stream.Read(pixels, 0, pixels.Length);
                }
            }
            using (Mat image = Mat.FromPixelData(h, w, MatType.CV_8UC(c), pixels))
            {
                return Detect(image);
            }
        }

        static List<object> Detect(Mat image)
        {
            var boxes = new List<object>();
            using (Mat gray = new Mat())
            {
                using (Mat binary = new Mat())
                {
                    if (image.Channels() == 3)
                        Cv2.CvtColor(image, gray, ColorConversionCodes.BGR2GRAY);
                    else
                        image.CopyTo(gray);
                    Cv2.Threshold(gray, binary, 127, 255, ThresholdTypes.Binary);
                    Cv2.FindContours(binary, out Point[][] contours, out HierarchyIndex[] hierarchy, RetrievalModes.External, ContourApproximationModes.ApproxSimple);
                    for (int i = 0; i < contours.Length; i++)
                    {
                        Rect rect = Cv2.BoundingRect(contours[i]);
                        using (Mat mask = new Mat(gray.Size(), MatType.CV_8UC1, Scalar.Black))
                        {
                            Cv2.DrawContours(mask, contours, i, Scalar.White, -1);
                            double score = Cv2.Mean(gray, mask).Val0 / 255;
                            boxes.Add(new { bbox = new[] { rect.X, rect.Y, rect.Width, rect.Height }, category_id = 0, score = score });
                        }
                    }
                }
            }
            return boxes;
        }
    }
}
