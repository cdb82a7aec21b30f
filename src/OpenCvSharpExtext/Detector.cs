/*
 * Sends an 8-bit image to an HTTP detection service and turns the JSON reply into a list of
 * BoundingBox values. The image travels either as a base64 JPEG inside the JSON body or through a
 * named memory-mapped file, with the request carrying only the mapping tag and the image shape.
 * Most methods then draw each kept box and its "id: score" label onto a Mat built from the input
 * pixels, and hand those pixels back through an out array. All methods share one HttpClient and
 * target URL fixed in the constructor, and each blocks on the request until it finishes.
 */
using System;
using System.IO.MemoryMappedFiles;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Collections.Generic;
using Newtonsoft.Json;
using OpenCvSharp;

namespace OpenCvSharpExtext
{
    /// <summary>
    /// Wraps a single HttpClient and endpoint, so one instance can serve repeated calls.
    /// </summary>
    public class Detector
    {
        /// <summary>
        /// Created once in the constructor and reused for every request; its timeout applies to
        /// each call.
        /// </summary>
        HttpClient client;
        /// <summary>
        /// Full endpoint, formed by joining the base URL and the route with nothing inserted
        /// between them.
        /// </summary>
        string url;

        /// <summary>
        /// The timeout is in milliseconds, built through the milliseconds slot of TimeSpan, so the
        /// default 2000 means 2 seconds. The base url must end with a slash, because path is
        /// appended directly.
        /// </summary>
        public Detector(int timeout = 2000, string url = "http://127.0.0.1:8866/", string path = "predict/broken_detection")
        {
            this.url = url + path;
            client = new HttpClient();
            // When a request outlasts this timeout, it is cancelled; the methods below read
            // .Result, so the cancellation surfaces as an AggregateException.
            client.Timeout = new TimeSpan(0, 0, 0, 0, timeout);
        }

        /// <summary>
        /// Base64 variant: encodes the image as JPEG in memory and posts it as {"data":[base64]},
        /// expecting the boxes under results[0]. Boxes scoring below thresh are skipped, and the
        /// rest are drawn in white, or in black for any other color string. bytesOut always holds a
        /// single-channel image of h*w bytes, because three-channel input is converted to gray
        /// first.
        /// </summary>
        public List<BoundingBox> DetectRawBytes(byte[] bytesIn, out byte[] bytesOut, int h, int w, int c = 1, float thresh = 0.25f, string color = "white")
        {
            // Only 1 or 3 channels map to CV_8UC1 or CV_8UC3; any other count throws before any
            // work is done.
            if (!(c == 1 || c == 3))
            {
                throw new Exception("Image channel(s) must be 1 or 3.");
            }
            // Initializing outputs.
            MatType matType = MatType.CV_8UC1;
            if (c == 3)
            {
                matType = MatType.CV_8UC3;
            }
            List<BoundingBox> boundingBoxes = new List<BoundingBox>();
            // Placeholder of h*w bytes, e.g. 480*640 = 307200; the GetArray calls at the end
            // replace it with the annotated pixels.
            bytesOut = new byte[h * w];

            // bytesIn must hold at least h*w*c bytes in row order so the Mat can be built over it;
            // boxes are drawn onto this Mat.
            using (Mat mmat = Mat.FromPixelData(h, w, matType, bytesIn))
            {
                // Prepare Mat to send.
                Cv2.ImEncode(".jpg", mmat, out byte[] jpegBytes);  // Encode `bytesIn` to base64 string.
                // The JPEG bytes, not the raw pixels, are what get base64-encoded and sent.
                string base64 = Convert.ToBase64String(jpegBytes);

                // Send request.
                var data = new { data = new string[] { base64 } };  // @Json data format.
                string json = JsonConvert.SerializeObject(data);
                HttpContent requestContent = new StringContent(json);
                requestContent.Headers.ContentType = new MediaTypeHeaderValue("application/json");

                // .Result blocks the caller until the service replies or the client timeout fires.
                var response = client.PostAsync(this.url, requestContent).Result;
                if (response.IsSuccessStatusCode)
                {
                    // Parse response.
                    string responseBody = response.Content.ReadAsStringAsync().Result;
                    dynamic responseJson = JsonConvert.DeserializeObject(responseBody);
                    // This reply shape wraps the list of detections inside results[0], unlike the
                    // memory-mapped methods, which expect a bare array.
                    dynamic results = responseJson["results"][0];
                    // An empty detection array gives a count of zero, so nothing is drawn and the
                    // list comes back empty.
                    int resultCount = results.Count;
                    for (int i = 0; i < resultCount; i++)
                    {
                        // bbox is read as [x, y, width, height] in pixels, which matches the Rect
                        // built from it below.
                        var bbox = results[i]["bbox"];
                        BoundingBox boundingBox = new BoundingBox
                        {
                            x = (uint)bbox[0],
                            y = (uint)bbox[1],
                            w = (uint)bbox[2],
                            h = (uint)bbox[3],
                            obj_id = (uint)results[i]["category_id"],
                            prob = (float)results[i]["score"]
                        };
                        // The comparison is strict: with thresh 0.25, a score of 0.25 is kept and
                        // 0.24 is skipped.
                        if (boundingBox.prob < thresh)
                            continue;
                        var scalar = Scalar.White;
                        // Every string other than "white", including "black" or "red", selects
                        // black.
                        if (color != "white")
                            scalar = Scalar.Black;
                        // Rectangles are drawn 4 pixels thick, in place on mmat.
                        Cv2.Rectangle(mmat, new Rect((int)boundingBox.x, (int)boundingBox.y, (int)boundingBox.w, (int)boundingBox.h), scalar, 4);
                        // The label is the category id and the score rounded to two decimals, e.g.
                        // id 2 with score 0.8765 gives "2: 0.88".
                        string label = String.Format("{0}: {1:f2}", boundingBox.obj_id, boundingBox.prob);
                        // The label is placed 10 pixels above the box's top edge at font scale 3.
                        Cv2.PutText(mmat, label, new Point(boundingBox.x, boundingBox.y - 10), HersheyFonts.HersheySimplex, 3, scalar, 4);
                        boundingBoxes.Add(boundingBox);
                    }
                }
                else
                {
                    // Any non-success status aborts the call, and bytesOut keeps the zeroed
                    // placeholder.
                    throw new Exception(String.Format("request error code: {0}", response.StatusCode));
                }
                if (c == 3)
                {
                    using (Mat gray = new Mat())
                    {
                        // Channel order is treated as RGB; the gray result has h*w bytes, which
                        // matches the single-channel contract of bytesOut.
                        Cv2.CvtColor(mmat, gray, ColorConversionCodes.RGB2GRAY);
                        gray.GetArray(out bytesOut);
                    }
                }
                else
                {
                    mmat.GetArray(out bytesOut);
                }
            }
            return boundingBoxes;
        }

        /// <summary>
        /// Shared-memory variant: the raw pixels go into a mapping named mmapTag, and the JSON
        /// sends only the tag and shape, so the service is expected to read the pixels by that
        /// name. Every returned box is drawn in black with fixed thickness 4 and font scale 3; this
        /// method has no score filter.
        /// </summary>
        public List<BoundingBox> DetectMmapBytes(byte[] bytesIn, out byte[] bytesOut, int h, int w, int c = 1, string mmapTag = "zySharedMem")
        {
            // Same channel rule as DetectRawBytes: only 1 or 3 is accepted.
            if (!(c == 1 || c == 3))
            {
                throw new Exception("Image channel(s) must be 1 or 3.");
            }
            // Initializing outputs.
            MatType matType = MatType.CV_8UC1;
            if (c == 3)
            {
                matType = MatType.CV_8UC3;
            }
            List<BoundingBox> boundingBoxes = new List<BoundingBox>();
            // If the reply deserializes to null, the early return leaves bytesOut as this zeroed,
            // unannotated buffer.
            bytesOut = new byte[h * w];

            using (Mat mmat = Mat.FromPixelData(h, w, matType, bytesIn))
            {
                // Prepare json for sending request.
                var dataDict = new Dictionary<string, string>();
                // The height, width and channels values are sent as strings, not JSON numbers,
                // because the dictionary holds strings.
                dataDict.Add("tag", mmapTag);
                dataDict.Add("height", String.Format("{0}", h));
                dataDict.Add("width", String.Format("{0}", w));
                dataDict.Add("channels", String.Format("{0}", c));
                string json = JsonConvert.SerializeObject(dataDict);
                HttpContent requestContent = new StringContent(json);
                requestContent.Headers.ContentType = new MediaTypeHeaderValue("application/json");

                HttpResponseMessage response;
                // Send request.
                using (var mmapFile = MemoryMappedFile.CreateNew(mmapTag, h * w * c))
                {
                    using (var stream = mmapFile.CreateViewStream())
                    {
                        using (var writer = new System.IO.BinaryWriter(stream))
                        {
                            writer.Write(bytesIn);  // Write input bytes to shared memory.
                            // The request is sent while the mapping, view and writer are still
                            // open, so the pixels stay available under the tag while the service
                            // handles the request; once these using blocks end, the mapping is
                            // released.
                            response = client.PostAsync(this.url, requestContent).Result;  // Request inferencing.                  
                        }
                    }
                }
                if (response.IsSuccessStatusCode)
                {
                    // Parse response.
                    string responseBody = response.Content.ReadAsStringAsync().Result;
                    dynamic responseJson = JsonConvert.DeserializeObject(responseBody);
                    // An empty or "null" body deserializes to null; that case counts as no
                    // detections and returns the empty list.
                    if (responseJson == null)
                    {
                        return boundingBoxes;
                    }
                    // Here the reply itself is the array of detections, each with bbox,
                    // category_id and score.
                    int resultCount = responseJson.Count;
                    for (int i = 0; i < resultCount; i++)
                    {
                        var bbox = responseJson[i]["bbox"];
                        BoundingBox boundingBox = new BoundingBox
                        {
                            x = (uint)bbox[0],
                            y = (uint)bbox[1],
                            w = (uint)bbox[2],
                            h = (uint)bbox[3],
                            obj_id = (uint)responseJson[i]["category_id"],
                            prob = (float)responseJson[i]["score"]
                        };
                        Cv2.Rectangle(mmat, new Rect((int)boundingBox.x, (int)boundingBox.y, (int)boundingBox.w, (int)boundingBox.h), Scalar.Black, 4);
                        string label = String.Format("{0}: {1:f2}", boundingBox.obj_id, boundingBox.prob);
                        Cv2.PutText(mmat, label, new Point(boundingBox.x, boundingBox.y - 10), HersheyFonts.HersheySimplex, 3, Scalar.Black, 4);
                        boundingBoxes.Add(boundingBox);
                    }
                }
                else
                {
                    throw new Exception(String.Format("request error code: {0}", response.StatusCode));
                }
                // Prepare result.
                if (c == 3)
                {
                    using (Mat gray = new Mat())
                    {
                        // As in the base64 path, three-channel input is collapsed to gray, so
                        // bytesOut is always h*w bytes.
                        Cv2.CvtColor(mmat, gray, ColorConversionCodes.RGB2GRAY);
                        gray.GetArray(out bytesOut);
                    }
                }
                else
                {
                    mmat.GetArray(out bytesOut);
                }
                return boundingBoxes;
            }
        }

        /// <summary>
        /// Same shared-memory flow as DetectMmapBytes, with caller-chosen fontScale and thickness,
        /// and with the score threshold applied. The color rule is the two-way one: "white" gives
        /// white, and anything else gives black. Output is still collapsed to a single channel.
        /// </summary>
        public List<BoundingBox> DetectMmapBytesWithFont(byte[] bytesIn, out byte[] bytesOut, int h, int w, int c = 1, string mmapTag = "zySharedMem", double fontScale = 2, int thickness = 3, string color = "white", float thresh = 0.25f)
        {
            if (!(c == 1 || c == 3))
            {
                throw new Exception("Image channel(s) must be 1 or 3.");
            }
            // Initializing outputs.
            MatType matType = MatType.CV_8UC1;
            if (c == 3)
            {
                matType = MatType.CV_8UC3;
            }
            List<BoundingBox> boundingBoxes = new List<BoundingBox>();
            // Placeholder of h*w bytes; an early return on a null reply leaves it zeroed.
            bytesOut = new byte[h * w];

            using (Mat mmat = Mat.FromPixelData(h, w, matType, bytesIn))
            {
                // Prepare json for sending request.
                var dataDict = new Dictionary<string, string>();
                dataDict.Add("tag", mmapTag);
                dataDict.Add("height", String.Format("{0}", h));
                dataDict.Add("width", String.Format("{0}", w));
                dataDict.Add("channels", String.Format("{0}", c));
                string json = JsonConvert.SerializeObject(dataDict);
                HttpContent requestContent = new StringContent(json);
                requestContent.Headers.ContentType = new MediaTypeHeaderValue("application/json");

                HttpResponseMessage response;
                // Send request.
                using (var mmapFile = MemoryMappedFile.CreateNew(mmapTag, h * w * c))
                {
                    using (var stream = mmapFile.CreateViewStream())
                    {
                        using (var writer = new System.IO.BinaryWriter(stream))
                        {
                            writer.Write(bytesIn);  // Write input bytes to shared memory.
                            // As above, the request has to complete before the mapping is
                            // disposed.
                            response = client.PostAsync(this.url, requestContent).Result;  // Request inferencing.                  
                        }
                    }
                }
                if (response.IsSuccessStatusCode)
                {
                    // Parse response.
                    string responseBody = response.Content.ReadAsStringAsync().Result;
                    dynamic responseJson = JsonConvert.DeserializeObject(responseBody);
                    if (responseJson == null)
                    {
                        return boundingBoxes;
                    }
                    int resultCount = responseJson.Count;
                    for (int i = 0; i < resultCount; i++)
                    {
                        var bbox = responseJson[i]["bbox"];
                        BoundingBox boundingBox = new BoundingBox
                        {
                            x = (uint)bbox[0],
                            y = (uint)bbox[1],
                            w = (uint)bbox[2],
                            h = (uint)bbox[3],
                            obj_id = (uint)responseJson[i]["category_id"],
                            prob = (float)responseJson[i]["score"]
                        };
                        // The threshold filter comes before drawing, so skipped boxes are neither
                        // drawn nor returned.
                        if (boundingBox.prob < thresh)
                            continue;
                        var scalar = Scalar.White;
                        if (color != "white")
                            scalar = Scalar.Black;
                        // Drawn at the caller's thickness instead of the fixed 4 used by the first
                        // two methods.
                        Cv2.Rectangle(mmat, new Rect((int)boundingBox.x, (int)boundingBox.y, (int)boundingBox.w, (int)boundingBox.h), scalar, thickness);
                        string label = String.Format("{0}: {1:f2}", boundingBox.obj_id, boundingBox.prob);
                        Cv2.PutText(mmat, label, new Point(boundingBox.x, boundingBox.y - 10), HersheyFonts.HersheySimplex, fontScale, scalar, thickness);
                        boundingBoxes.Add(boundingBox);
                    }
                }
                else
                {
                    throw new Exception(String.Format("request error code: {0}", response.StatusCode));
                }
                // Prepare result.
                if (c == 3)
                {
                    using (Mat gray = new Mat())
                    {
                        // Gray conversion here also discards the colour of the drawn boxes in
                        // three-channel output.
                        Cv2.CvtColor(mmat, gray, ColorConversionCodes.RGB2GRAY);
                        gray.GetArray(out bytesOut);
                    }
                }
                else
                {
                    mmat.GetArray(out bytesOut);
                }
                return boundingBoxes;
            }
        }

        /// <summary>
        /// Same shared-memory flow, but it keeps colour: a three-channel input returns h*w*3
        /// annotated bytes. Only five color names are recognised: "black", "red", "green",
        /// "yellow", and anything else, including "white", gives white.
        /// </summary>
        public List<BoundingBox> DetectMmapBytesWithColorFont(byte[] bytesIn, out byte[] bytesOut, int h, int w, int c = 1, string mmapTag = "zySharedMem", double fontScale = 2, int thickness = 3, string color = "white", float thresh = 0.25f)
        {
            if (!(c == 1 || c == 3))
            {
                throw new Exception("Image channel(s) must be 1 or 3.");
            }
            // Initializing outputs.
            MatType matType = MatType.CV_8UC1;
            if (c == 3)
            {
                matType = MatType.CV_8UC3;
            }
            List<BoundingBox> boundingBoxes = new List<BoundingBox>();
            // Sized h*w*c, e.g. 480*640*3 = 921600, so three-channel pixels can be copied back
            // unconverted.
            bytesOut = new byte[h * w * c];

            using (Mat mmat = Mat.FromPixelData(h, w, matType, bytesIn))
            {
                // Prepare json for sending request.
                var dataDict = new Dictionary<string, string>();
                dataDict.Add("tag", mmapTag);
                dataDict.Add("height", String.Format("{0}", h));
                dataDict.Add("width", String.Format("{0}", w));
                dataDict.Add("channels", String.Format("{0}", c));
                string json = JsonConvert.SerializeObject(dataDict);
                HttpContent requestContent = new StringContent(json);
                requestContent.Headers.ContentType = new MediaTypeHeaderValue("application/json");

                HttpResponseMessage response;
                // Send request.
                using (var mmapFile = MemoryMappedFile.CreateNew(mmapTag, h * w * c))
                {
                    using (var stream = mmapFile.CreateViewStream())
                    {
                        using (var writer = new System.IO.BinaryWriter(stream))
                        {
                            writer.Write(bytesIn);  // Write input bytes to shared memory.
                            response = client.PostAsync(this.url, requestContent).Result;  // Request inferencing.                  
                        }
                    }
                }
                if (response.IsSuccessStatusCode)
                {
                    // Parse response.
                    string responseBody = response.Content.ReadAsStringAsync().Result;
                    dynamic responseJson = JsonConvert.DeserializeObject(responseBody);
                    if (responseJson == null)
                    {
                        return boundingBoxes;
                    }
                    int resultCount = responseJson.Count;
                    for (int i = 0; i < resultCount; i++)
                    {
                        var bbox = responseJson[i]["bbox"];
                        BoundingBox boundingBox = new BoundingBox
                        {
                            x = (uint)bbox[0],
                            y = (uint)bbox[1],
                            w = (uint)bbox[2],
                            h = (uint)bbox[3],
                            obj_id = (uint)responseJson[i]["category_id"],
                            prob = (float)responseJson[i]["score"]
                        };
                        if (boundingBox.prob < thresh)
                            continue;
                        var scalar = Scalar.White;
                        // The checks run one after another, but at most one can match a given
                        // string, so their order does not matter; an unknown name leaves white.
                        if (color == "black")
                            scalar = Scalar.Black;
                        if (color == "red")
                            scalar = Scalar.Red;
                        if (color == "green")
                            scalar = Scalar.Green;
                        if (color == "yellow")
                            scalar = Scalar.Yellow;
                        Cv2.Rectangle(mmat, new Rect((int)boundingBox.x, (int)boundingBox.y, (int)boundingBox.w, (int)boundingBox.h), scalar, thickness);
                        string label = String.Format("{0}: {1:f2}", boundingBox.obj_id, boundingBox.prob);
                        Cv2.PutText(mmat, label, new Point(boundingBox.x, boundingBox.y - 10), HersheyFonts.HersheySimplex, fontScale, scalar, thickness);
                        boundingBoxes.Add(boundingBox);
                    }
                }
                else
                {
                    throw new Exception(String.Format("request error code: {0}", response.StatusCode));
                }
                if (c == 3)
                {
                    // Copies the Mat's raw pixel buffer into the h*w*c array without any channel
                    // conversion, so the coloured boxes survive. It reads rows*cols*channels
                    // bytes, which exactly fills bytesOut.
                    System.Runtime.InteropServices.Marshal.Copy(mmat.Data, bytesOut, 0, mmat.Rows * mmat.Cols * mmat.Channels());
                }
                else
                {
                    // A single-channel image is copied as is, and coloured boxes drawn on it come
                    // out as gray levels.
                    mmat.GetArray(out bytesOut);
                }
                return boundingBoxes;
            }
        }

        /// <summary>
        /// Detection only: it writes the pixels to shared memory, posts the shape, filters by
        /// thresh, and returns the boxes without building a Mat or drawing. Because c is not
        /// checked here, any channel count is passed through to the mapping size and the request.
        /// </summary>
        public List<BoundingBox> DetectMmapBytesWithoutOutbytes(byte[] bytesIn, int h, int w, int c = 1, string mmapTag = "zySharedMem", float thresh = 0.25f)
        {
            // Initializing outputs.
            List<BoundingBox> boundingBoxes = new List<BoundingBox>();

            var dataDict = new Dictionary<string, string>();
            dataDict.Add("tag", mmapTag);
            dataDict.Add("height", String.Format("{0}", h));
            dataDict.Add("width", String.Format("{0}", w));
            dataDict.Add("channels", String.Format("{0}", c));
            string json = JsonConvert.SerializeObject(dataDict);
            HttpContent requestContent = new StringContent(json);
            requestContent.Headers.ContentType = new MediaTypeHeaderValue("application/json");

            HttpResponseMessage response;
            // Send request.
            using (var mmapFile = MemoryMappedFile.CreateNew(mmapTag, h * w * c))
            {
                using (var stream = mmapFile.CreateViewStream())
                {
                    using (var writer = new System.IO.BinaryWriter(stream))
                    {
                        writer.Write(bytesIn);  // Write input bytes to shared memory.
                        // The request is sent inside the using blocks so the mapping stays open
                        // while the service handles it.
                        response = client.PostAsync(this.url, requestContent).Result;  // Request inferencing.                  
                    }
                }
            }
            if (response.IsSuccessStatusCode)
            {
                // Parse response.
                string responseBody = response.Content.ReadAsStringAsync().Result;
                dynamic responseJson = JsonConvert.DeserializeObject(responseBody);
                if (responseJson == null)
                {
                    // A null reply yields an empty list, just as a reply with zero detections
                    // does.
                    return boundingBoxes;
                }
                int resultCount = responseJson.Count;
                for (int i = 0; i < resultCount; i++)
                {
                    var bbox = responseJson[i]["bbox"];
                    BoundingBox boundingBox = new BoundingBox
                    {
                        x = (uint)bbox[0],
                        y = (uint)bbox[1],
                        w = (uint)bbox[2],
                        h = (uint)bbox[3],
                        obj_id = (uint)responseJson[i]["category_id"],
                        prob = (float)responseJson[i]["score"]
                    };
                    // Same strict threshold: scores below thresh are dropped, and scores equal to
                    // it are kept.
                    if (boundingBox.prob < thresh)
                        continue;
                    boundingBoxes.Add(boundingBox);
                }
            }
            else
            {
                throw new Exception(String.Format("request error code: {0}", response.StatusCode));
            }
            return boundingBoxes;
        }

        /// <summary>
        /// Grayscale-only shared-memory variant: it returns every box with no score filter and
        /// draws nothing. bytesOut is therefore a copy of the input pixels.
        /// </summary>
        public List<BoundingBox> DetectMmapGrayBytes(byte[] bytesIn, out byte[] bytesOut, int h, int w, int c = 1, string mmapTag = "zySharedMem")
        {
            // Only single-channel input is accepted, which lets the mapping size below drop the c
            // factor.
            if (c != 1)
            {
                throw new Exception("Image channel(s) must be 1.");
            }
            // Initializing outputs.
            MatType matType = MatType.CV_8UC1;
            bytesOut = new byte[h * w * c];
            List<BoundingBox> boundingBoxes = new List<BoundingBox>();

            using (Mat mmat = Mat.FromPixelData(h, w, matType, bytesIn))
            {
                // Prepare json for sending request.
                var dataDict = new Dictionary<string, string>();
                dataDict.Add("tag", mmapTag);
                dataDict.Add("height", String.Format("{0}", h));
                dataDict.Add("width", String.Format("{0}", w));
                dataDict.Add("channels", String.Format("{0}", c));
                string json = JsonConvert.SerializeObject(dataDict);
                HttpContent requestContent = new StringContent(json);
                requestContent.Headers.ContentType = new MediaTypeHeaderValue("application/json");

                HttpResponseMessage response;
                // Send request.
                using (var mmapFile = MemoryMappedFile.CreateNew(mmapTag, h * w))
                {
                    using (var stream = mmapFile.CreateViewStream())
                    {
                        using (var writer = new System.IO.BinaryWriter(stream))
                        {
                            writer.Write(bytesIn);  // Write input bytes to shared memory.
                            response = client.PostAsync(this.url, requestContent).Result;  // Request inferencing.                  
                        }
                    }
                }
                if (response.IsSuccessStatusCode)
                {
                    // Parse response.
                    string responseBody = response.Content.ReadAsStringAsync().Result;
                    dynamic responseJson = JsonConvert.DeserializeObject(responseBody);
                    if (responseJson == null)
                    {
                        // Reassigned to a fresh zeroed h*w array, so a null reply returns zeros
                        // instead of the input pixels.
                        bytesOut = new byte[h * w];
                        return boundingBoxes;
                    }
                    int resultCount = responseJson.Count;
                    for (int i = 0; i < resultCount; i++)
                    {
                        var bbox = responseJson[i]["bbox"];
                        BoundingBox boundingBox = new BoundingBox
                        {
                            x = (uint)bbox[0],
                            y = (uint)bbox[1],
                            w = (uint)bbox[2],
                            h = (uint)bbox[3],
                            obj_id = (uint)responseJson[i]["category_id"],
                            prob = (float)responseJson[i]["score"]
                        };
                        // Every parsed box is added, whatever its score.
                        boundingBoxes.Add(boundingBox);
                    }
                }
                else
                {
                    throw new Exception(String.Format("request error code: {0}", response.StatusCode));
                }
                // With nothing drawn, this copies the unaltered input image into bytesOut.
                mmat.GetArray(out bytesOut);
                return boundingBoxes;
            }
        }

        /// <summary>
        /// Draws already-parsed boxes onto a caller-owned Mat, modifying it in place. It pairs with
        /// DetectMmapBytesWithoutOutbytes, which returns boxes without drawing them. The thresh
        /// parameter is not read, so every box in the list is drawn. Color names follow the same
        /// five-way rule as DetectMmapBytesWithColorFont.
        /// </summary>
        public void DrawBBoxes(Mat mat, List<BoundingBox> bBoxes, double fontScale = 2, int thickness = 3, string color = "white", float thresh = 0.25f)
        {
            foreach (var bbox in bBoxes)
            {
                // Draw bboxes on mat.
                var scalar = Scalar.White;
                // An unknown color name leaves white.
                if (color == "black")
                    scalar = Scalar.Black;
                if (color == "red")
                    scalar = Scalar.Red;
                if (color == "green")
                    scalar = Scalar.Green;
                if (color == "yellow")
                    scalar = Scalar.Yellow;
                // Box coordinates are cast from uint to int for the Rect.
                Cv2.Rectangle(mat, new Rect((int)bbox.x, (int)bbox.y, (int)bbox.w, (int)bbox.h), scalar, thickness);
                string label = String.Format("{0}: {1:f2}", bbox.obj_id, bbox.prob);
                // The label uses the same "id: score" format, 10 pixels above the box, at the
                // given fontScale and thickness.
                Cv2.PutText(mat, label, new Point(bbox.x, bbox.y - 10), HersheyFonts.HersheySimplex, fontScale, scalar, thickness);
            }
        }
    }
}
