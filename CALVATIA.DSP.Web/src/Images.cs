using CALVATIA.DICOM3;
using CALVATIA.DICOM3.Imaging;
using CALVATIA.DSP.Entities;
using LightNode.Server;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;

namespace CALVATIA.DSP.Web
{
    /// <summary>
    /// Image endpoints for the signed account: metadata, rendered JPEG and PNG frames, pixel and
    /// region measurements, and temporary uploads.
    /// </summary>
    public class Images : SignedApiContract
    {
        [GetAttribute]
        public Task<Image> Info(string id, string uid)
        {
            return Run(async () =>
            {
                // Both id and uid are required (400); an unknown image gives 404.
                if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(uid))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                var image = await ApiHandler.GetImage(SignedId, id, uid);

                if (image == null)
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                return image;
            });
        }

        [GetAttribute]
        public Task<Image[]> CoronalInfo(string id, string uid)
        {
            return Run(async () =>
            {
                if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(uid))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                
                // Unlike Info, whatever GetCoronalImages returns is passed back as is, with no
                // 404.
                return await ApiHandler.GetCoronalImages(SignedId, id, uid);
            });
        }

        [GetAttribute]
        public Task<Image[]> SagittalInfo(string id, string uid)
        {
            return Run(async () =>
            {
                if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(uid))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                
                return await ApiHandler.GetSagittalImages(SignedId, id, uid);
            });
        }

		[GetAttribute]
		public Task Thumbnail(string uid)
		{
			return Run(async () =>
			{
				if (string.IsNullOrEmpty(uid))
					throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                Series series = null;

                // Prefixed uids: "m.." looks up an instance by the text after three characters and
                // wraps it in a new Series; "c." and "s." look up a series by the text after two
                // characters. In all three cases the series carries the full prefixed uid when
                // passed to GetSeriesImage.
                if (uid.StartsWith("m.."))
                {
                    var instance = ApiHandler.FindInstance(uid.Substring(3));

                    if (instance == null)
                        throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                    series = new Series(instance);
                    series.SeriesInstanceUID = uid;
                    // Instance-based series take the instance's UpdatedAt; the c. and s. branches
                    // use the current UTC time instead.
                    series.UpdatedAt = instance.UpdatedAt;
				}
				else if (uid.StartsWith("c."))
				{
					series = ApiHandler.FindSeries(uid.Substring(2));

					if (series == null)
						throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
					
                    series.SeriesInstanceUID = uid;
					series.UpdatedAt = System.DateTime.UtcNow;
                }
				else if (uid.StartsWith("s."))
				{
					series = ApiHandler.FindSeries(uid.Substring(2));

					if (series == null)
						throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

					series.SeriesInstanceUID = uid;
					series.UpdatedAt = System.DateTime.UtcNow;
				}
				else
                    series = ApiHandler.FindSeries(uid);

				if (series == null)
					throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
                
				// The rendered thumbnail is written here; a non-zero Position afterwards is the
				// only sign that something was written.
				MemoryStream memory = new MemoryStream();

				// StartNewSta yields a task whose result is another task, so the second await
				// waits for the inner async lambda. Exceptions are caught inside and returned as
				// values, then rethrown below after the stream check instead of escaping from the
				// inner task.
				Exception exception = await await Task.Factory.StartNewSta(async () =>
				{
                    Exception e = null;

                    try
                    {
                        if (!await ApiHandler.GetSeriesImage(SignedId, series, memory))
                            e = new ReturnStatusCodeException(HttpStatusCode.InternalServerError);
                    }
                    catch (Exception y)
                    {
                        e = y;
                    }

                    return e;
                });

                // Success needs both bytes written and no exception. The stream is rewound so the
                // response body starts at the first byte.
                if (memory.Position != 0 && exception == null)
				{
					memory.Position = 0;
					await WriteStreamToOwin(memory, "image/jpeg");
				}
				else
                {
                    // On failure the buffer is released before throwing; a captured exception
                    // takes priority, otherwise the result is 500.
                    memory.Dispose();
                    memory = null;

                    if (exception != null)
                        throw exception;

                    throw new ReturnStatusCodeException(HttpStatusCode.InternalServerError);
                }
			});
		}

        /// <summary>
        /// Renders one frame as JPEG. Omitted optional values default to pesudo 0, mode 1, index 0,
        /// angle 0, zoom 1.0, x and y 0, and no invert or flips. cx1 to cy2 are passed through
        /// unchanged and only take effect when all four are given and none is negative.
        /// </summary>
        [GetAttribute]
        public Task Jpeg(
            string id, 
            string uid, 
            int? pesudo, 
            int? mode, 
            int? index, 
            int width, 
            int height, 
            int? angle, 
            double? zoom, 
            int? x, 
            int? y, 
            int ww, 
            int wc, 
            bool? ic, 
            bool? fh, 
            bool? fv,
            double? cx1,
            double? cx2,
            double? cy1,
            double? cy2)
        {
            return Run(async () =>
            {
                MemoryStream memory = new MemoryStream();

				// Same pattern as Thumbnail: any exception, including a ReturnStatusCodeException
				// from the GetImage checks, is returned and rethrown below so its status reaches
				// the client.
				Exception exception = await await Task.Factory.StartNewSta(async () =>
				{
                    Exception e = null;

                    try
                    {
                        var image = await GetImage(
							id,
							uid,
							(PseudoColor)(pesudo ?? 0),
							(ImageInterpolation)(mode ?? 1),
							index ?? 0,
							width,
							height,
							angle ?? 0,
							zoom ?? 1.0,
							x ?? 0,
							y ?? 0,
							ww,
                            wc,
							ic ?? false,
							fh ?? false,
							fv ?? false,
                            cx1,
                            cx2,
                            cy1,
                            cy2);

                        ApiHandler.ConverToJpeg(image, memory);
                    }
                    catch (Exception y)
                    {
                        e = y;
                    }

                    return e;
				});

				// Position stays 0 when ConverToJpeg wrote nothing, and that case becomes 500.
				if (memory.Position != 0 && exception == null)
                {
                    memory.Position = 0;
                    await WriteStreamToOwin(memory, "image/jpeg");
                }
                else
                {
                    memory.Dispose();
                    memory = null;

                    if (exception != null)
                        throw exception;
                    
                    throw new ReturnStatusCodeException(HttpStatusCode.InternalServerError);
                }
            });
        }

        /// <summary>
        /// Same parameters, defaults and error handling as Jpeg; only the encoder and content type
        /// differ.
        /// </summary>
        [GetAttribute]
        public Task Png(
            string id,
            string uid,
            int? pesudo,
            int? mode,
            int? index,
            int width,
            int height,
            int? angle,
            double? zoom,
            int? x,
            int? y,
            int ww,
            int wc,
            bool? ic,
            bool? fh,
            bool? fv,
            double? cx1,
            double? cx2,
            double? cy1,
            double? cy2)
        {
            return Run(async () =>
            {
                MemoryStream memory = new MemoryStream();

				Exception exception = await await Task.Factory.StartNewSta(async () =>
				{
                    Exception e = null;

                    try
                    {
                        var image = await GetImage(
							id,
							uid,
							(PseudoColor)(pesudo ?? 0),
							(ImageInterpolation)(mode ?? 1),
							index ?? 0,
							width,
							height,
							angle ?? 0,
							zoom ?? 1.0,
							x ?? 0,
							y ?? 0,
							ww,
							wc,
							ic ?? false,
							fh ?? false,
							fv ?? false,
                            cx1,
                            cx2,
                            cy1,
                            cy2);

                        ApiHandler.ConverToPng(image, memory);
                    }
                    catch (Exception y)
                    {
                        e = y;
                    }

                    return e;
                });

                if (memory.Position != 0 && exception == null)
                {
                    memory.Position = 0;
                    await WriteStreamToOwin(memory, "image/png");
                }
                else
                {
                    memory.Dispose();
                    memory = null;

                    if (exception != null)
                        throw exception;

                    throw new ReturnStatusCodeException(HttpStatusCode.InternalServerError);
                }
            });
        }

        /// <summary>
        /// Shared renderer for Jpeg and Png. uid and id must be non-empty, index at least 0 and
        /// zoom above 0, otherwise 400; an unknown image gives 404. width, height, angle, x and y
        /// are not checked here and go straight to the filter.
        /// </summary>
        async Task<BitmapSource> GetImage(
            string id,
            string uid,
            PseudoColor pesudo,
            ImageInterpolation mode,
            int index,
            int width,
            int height,
            int angle,
            double zoom,
            int x,
            int y,
            int ww,
            int wc,
            bool ic,
            bool fh,
            bool fv,
            double? cx1,
            double? cx2,
            double? cy1,
            double? cy2,
            bool freeze = true)
        {
            if (string.IsNullOrEmpty(uid))
                throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
            
            if (string.IsNullOrEmpty(id))
                throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
            
            if (index < 0)
                throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
            
            if (zoom <= 0)
                throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

            var image = await ApiHandler.GetImage(SignedId, id, uid);

			if (image == null)
				throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

			var filter = GetScaleFilter(image, mode, cx1, cx2, cy1, cy2);
            var bitmap = filter.GetBitmap(pesudo, angle, index, zoom, x, y, width, height, ic, fh, fv, ww, wc);

            // Freezing makes the WPF bitmap read-only and usable from threads other than the one
            // that created it. A null bitmap from the filter is returned as null.
            if (bitmap != null && freeze)
                bitmap.Freeze();

            return bitmap;
        }

        /// <summary>
        /// Builds the resampling filter for the requested interpolation; any value outside the
        /// three listed falls back to bilinear.
        /// </summary>
        ScaleFilter GetScaleFilter(Image image, ImageInterpolation mode, double? cx1, double? cx2, double? cy1, double? cy2)
        {
            ScaleFilter filter = null;

            switch (mode)
            {
                case ImageInterpolation.NearestNeighbor:
                    filter = new NearestNeighborFilter(image);
                    break;
                case ImageInterpolation.Bilinear:
                    filter = new BilinearFilter(image);
                    break;
                case ImageInterpolation.Bicubic:
                    filter = new BicubicFilter(image);
                    break;
                default:
                    filter = new BilinearFilter(image);
                    break;
            }

            // The nonlinear table is set only when all four values are present and each is 0 or
            // more; one missing or negative value leaves the filter without it.
            if (cx1.HasValue && cx2.HasValue && cy1.HasValue && cy2.HasValue && cx1.Value >= 0 && cx2.Value >= 0 && cy1.Value >= 0 && cy2.Value >= 0)
                filter.NonlinearTable = new NonlinearTable(cx1.Value, cx2.Value, cy1.Value, cy2.Value);

            return filter;
        }

        [GetAttribute]
        public Task<double> Pixel(string id, string uid, int? index, int x, int y)
        {
            return Run(async () =>
            {
                if (string.IsNullOrEmpty(uid))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                if (string.IsNullOrEmpty(id))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                var image = await ApiHandler.GetImage(SignedId, id, uid);

                if (image == null)
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                // index defaults to 0; x and y are not range-checked here and go directly to the
                // frame buffer.
                return image.FileMetadata.FrameBuffer.GetValue(index ?? 0, x, y);
            });
        }

        [GetAttribute]
        public Task<MesureValue> Rectangle(string id, string uid, int? index, int[] points)
        {
            return Run(async () =>
            {
                if (string.IsNullOrEmpty(uid))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                if (string.IsNullOrEmpty(id))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                // points holds two opposite corners as x1, y1, x2, y2 in any order; any other
                // count gives 400.
                if (points == null || points.Length != 4)
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                var image = await ApiHandler.GetImage(SignedId, id, uid);

                if (image == null)
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                // Corners are normalized before mapping, e.g. points 30, 40, 10, 5 give min 10,5
                // and max 30,40.
                int minX = Math.Min(points[0], points[2]);
                int maxX = Math.Max(points[0], points[2]);

                int minY = Math.Min(points[1], points[3]);
                int maxY = Math.Max(points[1], points[3]);

                var filter = new BilinearFilter(image);

                // Both corners go through filter.Reset and the results are truncated to int for
                // the frame buffer.
                Point point1 = filter.Reset(minX, minY);
                Point point2 = filter.Reset(maxX, maxY);

                return image.FileMetadata.FrameBuffer.GetMinMax(index ?? 0, (int)point1.X, (int)point1.Y, (int)point2.X, (int)point2.Y, true);
            });
        }

        /// <summary>
        /// Measures inside an axis-aligned ellipse centered at x, y with radii radiusX and radiusY.
        /// </summary>
        [GetAttribute]
        public Task<MesureValue> Circle(string id, string uid, int? index, double x, double y, double radiusX, double radiusY)
        {
            return Run(async () =>
            {
                if (string.IsNullOrEmpty(uid))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                if (string.IsNullOrEmpty(id))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                var image = await ApiHandler.GetImage(SignedId, id, uid);

                if (image == null)
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                var filter = new BilinearFilter(image);

                // The bounding box is clamped to the image, 0 to Width - 1 and 0 to Height - 1,
                // before mapping, so an ellipse reaching past an edge measures only the part
                // inside.
                Point point1 = filter.Reset(Math.Max(0, x - radiusX), Math.Max(0, y - radiusY));
                Point point2 = filter.Reset(Math.Min(image.Width - 1, x + radiusX), Math.Min(image.Height - 1, y + radiusY));

                int height = image.Height;

                // The mask spans every image row but only the columns up to the right edge of the
                // box.
                var mask = new Matrix<bool>(height, (int)point2.X + 1);

                // Rows are stored flipped, as height - j - 1. A cell is set when (i - x)²/radiusX²
                // + (j - y)²/radiusY² ≤ 1; with x = y = 10, radiusX = 4 and radiusY = 2, cell
                // 14,10 gives 1 and is inside, while cell 10,13 gives 2.25 and is outside. The row
                // scan starts one below point1.Y, clamped at 0, and ends at point2.Y.
                for (int i = (int)point1.X, l = (int)point2.X; i <= l; i++)
                    for (int j = Math.Max(0, (int)(point1.Y - 1)), k = (int)point2.Y + 1; j < k; j++)
                        mask[height - j - 1][i] = ((Math.Pow(i - x, 2) / Math.Pow(radiusX, 2)) + (Math.Pow(j - y, 2) / Math.Pow(radiusY, 2))) <= 1;

                return image.FileMetadata.FrameBuffer.GetMinMax(index ?? 0, mask);
            });
        }

        [GetAttribute]
        public Task<MesureValue> Polygon(string id, string uid, int? index, int[] points)
        {
            return Run(async () =>
            {
                if (string.IsNullOrEmpty(uid))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                if (string.IsNullOrEmpty(id))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                
                // A negative index gives 400; a null index passes and defaults to 0 below.
                if (index < 0)
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                // points lists vertices as x, y pairs; at least three vertices (six values) and an
                // even count are required, otherwise 400.
                if (points == null || points.Length % 2 != 0 || points.Length < 6)
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                var image = await ApiHandler.GetImage(SignedId, id, uid);

                if (image == null)
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
                
                int height = image.Height;
                int length = points.Length;

                var filter = new BilinearFilter(image);

                List<Point> list = new List<Point>();

                for (int i = 0; i < length; i += 2)
                    list.Add(filter.Reset(points[i + 0], points[i + 1]));
                
                // Min and max over the bounding box of the mapped vertices. Its Width, Height and
                // OffsetX size the edge mask, and a null result is returned as null.
                var bitmap = image.FileMetadata.FrameBuffer.GetMinMax(index ?? 0, (int)list.Select(x => x.X).Min(), (int)list.Select(x => x.Y).Min(), (int)list.Select(x => x.X).Max(), (int)list.Select(x => x.Y).Max());

                if (bitmap == null)
                    return null;

                Matrix<bool> check = new Matrix<bool>(bitmap.Height, bitmap.Width);

                // Each vertex i is joined to the previous one j, starting with the last, so the
                // polygon is closed; edge cells are marked in check.
                for (int i = 0, j = length - 2; i < length; j = i, i += 2)
				{
					int startX = points[i + 0];
					int startY = points[i + 1];
					int endX = points[j + 0];
					int endY = points[j + 1];

					// Horizontal edges add no crossing on any row, so they are skipped.
					if (startY == endY)
						continue;

					// A vertical edge marks every row from its lower to its upper y in one column.
					if (startX == endX)
					{
						for (int y1 = Math.Min(startY, endY), y2 = Math.Max(startY, endY); y1 <= y2; y1++)
							check[height - y1 - 1][startX - bitmap.OffsetX] = true;
						continue;
					}

					int deltaX = startX - endX;
					int deltaY = startY - endY;
					int left = Math.Min(startX, endX);
					int right = Math.Max(startX, endX);

					// Otherwise one cell per column is marked at the interpolated y; the float
					// cast avoids integer division. From endpoint 0,0 to 4,2, column 2 gives y = 0
					// + 2 × 2/4 = 1. Rows are flipped the same way as in Circle.
					for (int start = left; start <= right; start++)
					{
						check[height - (int)(endY + (deltaY * ((start - endX) / (float)deltaX))) - 1][start - bitmap.OffsetX] = true;
					}
				}

                // Scanline fill: a marked cell after an unmarked one toggles between inside and
                // outside, so a run of adjacent marked cells counts as one crossing, and unmarked
                // cells met while inside are marked.
                for (int y = 0, height1 = bitmap.Height; y < height1; y++)
                {
                    bool state = false;
                    bool last = false;
                    
                    for (int x = 0, width = bitmap.Width; x < width; x++)
                    {
                        bool marked = check[y][x];

                        if (marked && !state)
                        {
                            if (!last)
                                state = true;
                        }
                        else if (marked)
                        {
                            if (!last)
                                state = false;

                            for (int x2 = x + 1; x2 < width; x2++)
                                if (check[y][x2] != marked)
                                    check[y][x] = true;
                        }
                        else if (state)
                            check[y][x] = true;

                        last = marked;
                    }
                }

                // The final measurement uses only the cells marked true in check.
                return bitmap.GetMinMax(check);
            });
        }

        #region Upload

        /// <summary>
        /// Accepts a multipart/form-data upload from accounts with the Upload permission and
        /// returns a new id for the first file part that SaveTempFile accepts.
        /// </summary>
        [PostAttribute]
        public Task<TempUploadResult> TempUpload()
        {
            return Run(async () =>
            {
                if (!HasPermission(PermissionNames.Upload))
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                var headers = Environment["owin.RequestHeaders"] as IDictionary<string, string[]>;

                // The Content-Type check is a case-insensitive substring match, so a value
                // carrying a boundary parameter passes.
                if (headers["Content-Type"] == null || headers["Content-Type"].Length == 0 || !headers["Content-Type"][0].ToLower().Contains("multipart/form-data"))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                var stream = Environment["owin.RequestBody"] as Stream;

                if (stream == null)
					throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                // A seekable body is rewound so the multipart parser reads it from the start.
                if (stream.CanSeek)
                    stream.Position = 0;

                var content = new StreamContent(stream);
                // Parts are written under a Temp folder inside the account's temp folder, created
                // if missing.
                var path = Path.Combine(ApiHandler.GetAccountTempFolder(SignedId), "Temp");

                path.CreateDirectoryIfNotExists();

                // ReadAsMultipartAsync needs the multipart Content-Type with its boundary, so the
                // request header is copied onto the content.
                content.Headers.Add("Content-Type", headers["Content-Type"][0]);

                var provider = new MultipartFormDataStreamProvider(path);

                await content.ReadAsMultipartAsync(provider);

                foreach (var fileData in provider.FileData)
                {
                    // The "N" format gives 32 hex digits without hyphens.
                    string s = Guid.NewGuid().ToString("N");

                    // The form field name arrives quoted, so the quotes are stripped. The first
                    // part that is saved has its local file deleted and ends the loop; if none is
                    // saved, the result is false with an empty id.
                    if (ApiHandler.SaveTempFile(fileData.Headers.ContentDisposition.Name.Replace("\"", ""), SignedId, fileData.LocalFileName, s))
                    {
                        File.Delete(fileData.LocalFileName);

                        return new TempUploadResult(true, s);
                    }
                }

                return new TempUploadResult(false, "");
            });
        }

        /// <summary>
        /// Streams a saved temp file back as PNG, named name plus .png; an empty path from
        /// GetTempFile gives 404.
        /// </summary>
        [GetAttribute]
        public Task TempDownload(string id, string name)
        {
            return Run(async () =>
            {
                if (!HasPermission(PermissionNames.Upload))
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(name))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                var file = ApiHandler.GetTempFile(id, SignedId, name);

                if (!string.IsNullOrEmpty(file))
                    await WriteStreamToOwin(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read), "image/png", name + ".png");
                else
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
            });
        }

        #endregion
    }
}
