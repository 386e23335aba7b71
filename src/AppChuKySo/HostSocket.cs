/*
 * Runs a localhost WebSocket service that signs PDFs with a certificate the user picks from their
 * personal Windows store, then returns the signed files to the connected client. start accepts
 * connections one at a time, and ketNoiClient_AddChuKyVaoPDF runs a fixed exchange of text markers
 * and acknowledgements for each request in the received JSON list. For each request it downloads
 * the PDF and an optional signature image into pathProject, calls addChuKyVaoPDF to add one
 * visible detached signature per ChuKy entry, and sends the resulting bytes back. Temporary files
 * use fixed names in pathProject, so they are overwritten by each request. WriteToFile logs each
 * step only when debug mode is on.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AppChuKySo.Model;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.security;
using Newtonsoft.Json;

namespace AppChuKySo
{
    internal class HostSocket
    {
        /// <summary>
        /// Checked by start only between connections, so after stop the loop ends once the pending
        /// GetContextAsync completes.
        /// </summary>
        private bool runHost;
        /// <summary>
        /// Folder under the user's AppData that holds the log folder and every fixed-name temporary
        /// file (fileNguon.pdf, pathFileChuKy.png, pathFileChuKyLamMo.png, fileXuat{n}.pdf).
        /// </summary>
        private string pathProject;
        private HttpListener httpListener;
        private bool cheDoDebug;
        private string port;
        /// <summary>
        /// Sent as the Cookie header on every PDF and image download.
        /// </summary>
        private string cooikesTaiFile;
        /// <summary>
        /// Exact Origin header values, compared case-insensitively, that may open a WebSocket; if
        /// empty, every WebSocket request gets 403.
        /// </summary>
        private string[] danhSachOriginChoPhep;

        public delegate void ThongBaoClient(string text);
        /// <summary>
        /// Raised without a null check from the connection handler, so a subscriber must be
        /// attached before start accepts clients.
        /// </summary>
        public event ThongBaoClient thongBaoHeDieuHanh;

        public HostSocket()
        {
            httpListener = new HttpListener();
            pathProject = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            pathProject = Path.Combine(pathProject, "PritaliaChuKySo");
            if (!Directory.Exists(pathProject))
            {
                Directory.CreateDirectory(pathProject);
            }
            runHost = true;
            // Debug is on only when the "debug" value is "true" in any letter case; a missing key
            // counts as off.
            string debug = ConfigurationManager.AppSettings["debug"] ?? "";
            cheDoDebug = debug.ToLower() == "true";
            port = ConfigurationManager.AppSettings["port"] ?? "9095";
            string cookieConfig = ConfigurationManager.AppSettings["cooikesTaiFile"] ?? "";
            cooikesTaiFile = string.IsNullOrWhiteSpace(cookieConfig) ? "sidHrNgoaiHeThong=SESSION_ID_PLACEHOLDER" : cookieConfig;
            // Splits the comma-separated origin list, dropping empty pieces and trimming the rest;
            // for example " x , y ,," gives ["x", "y"].
            danhSachOriginChoPhep = (ConfigurationManager.AppSettings["originChoPhep"] ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(o => o.Trim()).ToArray();
        }

        /// <summary>
        /// async void, so callers cannot await it; it listens on localhost at the configured port
        /// and handles one client per loop pass.
        /// </summary>
        public async void start()
        {
            string prefix = string.Format("http://localhost:{0}/", port);
            httpListener.Prefixes.Add(prefix);
            httpListener.Start();
            WriteToFile("---------------Start Service-------------", false);
            while (runHost)
            {
                try
                {
                    // Exceptions from a connection are swallowed so that one failed client never
                    // stops the accept loop.
                    await ketNoiClient_AddChuKyVaoPDF();
                }
                catch (Exception)
                {
                }
            }
        }

        public void stop()
        {
            runHost = false;
            WriteToFile("---------------Stop Service-------------", false);
        }

        /// <summary>
        /// Handles one connection: it checks the origin, reads the request list, gets a
        /// certificate, signs each request's PDF, and then closes the socket after success or after
        /// an error report.
        /// </summary>
        private async Task ketNoiClient_AddChuKyVaoPDF()
        {
            HttpListenerContext context = await httpListener.GetContextAsync();
            WriteToFile("---------------Chờ client-------------", false);
            // Plain HTTP requests get no response body and are skipped.
            if (!context.Request.IsWebSocketRequest)
                return;
            // A request with no Origin header never matches, because the list holds no nulls.
            if (!danhSachOriginChoPhep.Contains(context.Request.Headers["Origin"], StringComparer.OrdinalIgnoreCase))
            {
                context.Response.StatusCode = 403;
                context.Response.Close();
                return;
            }

            WebSocket webSocket = (await context.AcceptWebSocketAsync(null)).WebSocket;
            WriteToFile("---------------Có kết nối client mới-------------", false);
            thongBaoHeDieuHanh.Invoke("Có yêu cầu từ client");
            RequestClientChuKy dataHSError = new RequestClientChuKy();
            try
            {
                using (MemoryStream stream = new MemoryStream())
                {
                    WriteToFile("---------------Nhận dữ liệu nhận từ client-------------", false);
                    ArraySegment<byte> message = new ArraySegment<byte>(new byte[8192]);
                    WebSocketReceiveResult result;
                    // Reuses one 8192-byte buffer and adds frames to the stream until
                    // EndOfMessage, so a JSON list of any size is read whole.
                    do
                    {
                        result = await webSocket.ReceiveAsync(message, CancellationToken.None);
                        stream.Write(message.Array, message.Offset, result.Count);
                    }
                    while (!result.EndOfMessage);
                    List<RequestClientChuKy> danhSachYeuCau = JsonConvert.DeserializeObject<List<RequestClientChuKy>>(Encoding.UTF8.GetString(stream.ToArray()));
                    WriteToFile("---------------Nhận dữ liệu nhận từ client thành công-------------", false);
                    // A null or empty list sends nothing, and the socket is just closed.
                    if (danhSachYeuCau != null && danhSachYeuCau.Count() > 0)
                    {
                        thongBaoHeDieuHanh.Invoke("Yêu cầu lấy usb token.");
                        X509Certificate2Collection danhSachCert = GetDanhSachUSBSo();
                        // The selection dialog allows at most one choice, so the first entry is
                        // the chosen certificate; cancelling leaves the collection empty and leads
                        // to the no-token reply.
                        X509Certificate2 cert = danhSachCert.Count > 0 ? danhSachCert[0] : null;
                        if (danhSachCert.Count > 0)
                        {
                            foreach (RequestClientChuKy item in danhSachYeuCau)
                            {
                                // Tracks the item being processed so that the error reply in the
                                // catch block can name which request failed.
                                dataHSError = item;
                                string sourcePDF = Path.Combine(pathProject, "fileNguon.pdf");
                                string pathFileImg = "";
                                using (WebClient client = new WebClient())
                                {
                                    WriteToFile("---------------Báo client bắt đầu một hồ sơ-------------", false);
                                    // Protocol per item: send "BATDAU"+maHoSo, wait for any reply,
                                    // send the signed PDF, wait for "DaNhan" to send the
                                    // certificate, wait, send "KETTHUC", then wait again.
                                    await webSocket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes("BATDAU" + item.maHoSo)), WebSocketMessageType.Text, true, CancellationToken.None);
                                    WriteToFile("---------------Báo client bắt đầu một hồ sơ thành công-------------", false);
                                    WriteToFile("---------------Đợi client báo đã sẵn sàng-------------", false);
                                    ArraySegment<byte> messSanSang = new ArraySegment<byte>(new byte[8192]);
                                    // The reply's content is ignored; this only waits until the
                                    // client answers.
                                    await webSocket.ReceiveAsync(messSanSang, CancellationToken.None);
                                    WriteToFile("---------------Đợi client báo đã sẵn sàng thành công-------------", false);
                                    WriteToFile("---------------Lấy file pdf ký-------------", false);
                                    client.Headers.Add(HttpRequestHeader.Cookie, cooikesTaiFile);
                                    // diaChiWeb rejects anything but http/https, and the file
                                    // overwrites the fixed source path from the previous item.
                                    client.DownloadFile(diaChiWeb(item.duongDanFile), sourcePDF);
                                    WriteToFile("---------------Lấy file pdf ký thành cong-------------", false);
                                    WriteToFile("---------------Lấy img ký-------------", false);
                                    // With no image address, pathFileImg stays empty, and
                                    // addChuKyVaoPDF draws a text appearance instead.
                                    if (!string.IsNullOrWhiteSpace(item.passImg))
                                    {
                                        pathFileImg = Path.Combine(pathProject, "pathFileChuKy.png");
                                        client.DownloadFile(diaChiWeb(item.passImg), pathFileImg);
                                    }
                                    WriteToFile("---------------Lấy img ký thành cong-------------", false);
                                    WriteToFile("---------------Add usb token vào pdf-------------", false);
                                    byte[] fileDaKy = addChuKyVaoPDF(cert, sourcePDF, item.lsChuKy, pathFileImg);
                                    WriteToFile("---------------Add usb token vào pdf thành công-------------", false);
                                    WriteToFile("---------------Gởi file pdf đã ký cho client-------------", false);
                                    await webSocket.SendAsync(new ArraySegment<byte>(fileDaKy), WebSocketMessageType.Binary, true, CancellationToken.None);
                                    WriteToFile("---------------Gởi file pdf đã ký cho client thành công-------------", false);
                                    using (MemoryStream streamDoiClientNhan = new MemoryStream())
                                    {
                                        WriteToFile("---------------Đợi client báo là đã nhận dc -------------", false);
                                        ArraySegment<byte> messDoi = new ArraySegment<byte>(new byte[8192]);
                                        // A single ReceiveAsync call, so only the first frame (up
                                        // to 8192 bytes) is compared with "DaNhan".
                                        WebSocketReceiveResult resultDoi = await webSocket.ReceiveAsync(messDoi, CancellationToken.None);
                                        streamDoiClientNhan.Write(messDoi.Array, messDoi.Offset, resultDoi.Count);
                                        string phanHoi = Encoding.UTF8.GetString(streamDoiClientNhan.ToArray());
                                        WriteToFile("---------------Đợi client báo là đã nhận dc thành công-------------", false);
                                        // Any other reply skips sending the certificate, but the
                                        // exchange still goes on to the next wait.
                                        if (phanHoi == "DaNhan")
                                        {
                                            WriteToFile("---------------convert data usb => byte-------------", false);
                                            byte[] thongTinCert = cert.Export(X509ContentType.SerializedCert, "EXPORT_PASSWORD");
                                            WriteToFile("---------------Convert data usb => byte thành công-------------", false);
                                            WriteToFile("---------------Gởi thông tin usb đã ký cho client-------------", false);
                                            await webSocket.SendAsync(new ArraySegment<byte>(thongTinCert), WebSocketMessageType.Binary, true, CancellationToken.None);
                                            WriteToFile("---------------Gởi thông tin usb đã ký cho client thành công-------------", false);
                                        }
                                    }
                                    WriteToFile("---------------Đợi client báo nhận dc info usb-------------", false);
                                    ArraySegment<byte> messNhanInfo = new ArraySegment<byte>(new byte[8192]);
                                    // This wait runs whether or not the certificate was sent.
                                    await webSocket.ReceiveAsync(messNhanInfo, CancellationToken.None);
                                    WriteToFile("---------------Đợi client báo nhận dc info usb thành công-------------", false);
                                    WriteToFile("---------------Báo client đã kết thúc một hồ sơ-------------", false);
                                    await webSocket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes("KETTHUC")), WebSocketMessageType.Text, true, CancellationToken.None);
                                    WriteToFile("---------------Báo client đã kết thúc một hồ sơ thành công-------------", false);
                                    WriteToFile("---------------Đợi client báo kết thúc một hồ sơ -------------", false);
                                    ArraySegment<byte> messKetThuc = new ArraySegment<byte>(new byte[8192]);
                                    await webSocket.ReceiveAsync(messKetThuc, CancellationToken.None);
                                    WriteToFile("---------------Đợi client báo kết thúc một hồ sơ thành công-------------", false);
                                }
                            }
                            WriteToFile("---------------Báo client đã kết thúc ký-------------", false);
                            // Sent once after all items, to tell the client the batch is complete.
                            await webSocket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes("KETTHUCALL")), WebSocketMessageType.Text, true, CancellationToken.None);
                            WriteToFile("---------------Báo client đã kết thúc ký thành công-------------", false);
                            WriteToFile("---------------Ký số thành công-------------", false);
                            thongBaoHeDieuHanh.Invoke("Ký usb token thành công");
                        }
                        else
                        {
                            thongBaoHeDieuHanh.Invoke("Không tìm thấy usb token nào. Vui lòng kiểm tra đã cắm usb vào máy tính");
                            // trangThai 1 marks the no-certificate case; the error path uses 0.
                            string json = JsonConvert.SerializeObject(new { trangThai = 1, thongBao = "Không tìm thấy usb token nào", thoiGian = DateTime.Now });
                            await webSocket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(json)), WebSocketMessageType.Text, true, CancellationToken.None);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                WriteToFile("---------------Đã xảy ra lỗi trong quá trình ký-------------", false);
                WriteToFile(string.Format("Mô tả lỗi: {0}", ex.Message), false);
                // The exception is serialized to JSON and nested as a string inside thongBao,
                // together with the item that was being processed.
                string json = JsonConvert.SerializeObject(new { trangThai = 0, thongBao = JsonConvert.SerializeObject(ex), thoiGian = DateTime.Now, duLieu = dataHSError });
                await webSocket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(json)), WebSocketMessageType.Text, true, CancellationToken.None);
                thongBaoHeDieuHanh.Invoke("Xảy ra lỗi khi ký usb token");
            }
            // Reached after success, the no-token reply, or the error reply; if the error send
            // itself throws, start's catch absorbs it and this close is skipped.
            await webSocket.CloseAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None);
            WriteToFile("---------------Đóng kết nối client-------------", false);
            WriteToFile("", false);
            WriteToFile("", false);
        }

        private Uri diaChiWeb(string diaChi)
        {
            Uri uri = new Uri(diaChi);
            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            {
                throw new ArgumentException(string.Format("Chỉ tải file qua http hoặc https: {0}", diaChi));
            }
            return uri;
        }

        /// <summary>
        /// Lists certificates in the current user's personal store that are valid now (validOnly
        /// true), and shows the Windows picker limited to a single choice; it returns an empty
        /// collection if the user cancels.
        /// </summary>
        private X509Certificate2Collection GetDanhSachUSBSo()
        {
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.OpenExistingOnly);
            return X509Certificate2UI.SelectFromCollection(store.Certificates.Find(X509FindType.FindByTimeValid, DateTime.Now, true), "Vui lòng chọn một chứng nhận trong danh sách sau:", "Chứng nhận của nhà cung cấp USB Token đang kết nối vào máy của bạn.", X509SelectionFlag.SingleSelection);
        }

        /// <summary>
        /// Copies the image into a 32-bit ARGB bitmap and sets alpha to 0 only on pixels whose ARGB
        /// exactly equals the given color, so off-white pixels stay opaque.
        /// </summary>
        private void MakeImageTransparent(string inputPath, string outputPath, Color colorToMakeTransparent)
        {
            using (Bitmap source = new Bitmap(inputPath))
            {
                Bitmap result = new Bitmap(source.Width, source.Height, PixelFormat.Format32bppArgb);
                for (int x = 0; x < source.Width; x++)
                {
                    for (int y = 0; y < source.Height; y++)
                    {
                        Color pixel = source.GetPixel(x, y);
                        if (pixel.ToArgb() == colorToMakeTransparent.ToArgb())
                        {
                            result.SetPixel(x, y, Color.FromArgb(0, pixel.R, pixel.G, pixel.B));
                        }
                        else
                        {
                            result.SetPixel(x, y, pixel);
                        }
                    }
                }
                result.Save(outputPath, ImageFormat.Png);
            }
        }

        /// <summary>
        /// Uses the downloaded image with white made transparent, scaled to the signature box, as
        /// the appearance image; it clears Layer2Text so no description text is drawn over it.
        /// </summary>
        private void taoImgChuKy(ChuKy chuKy, PdfSignatureAppearance appearance, string pathFileImg)
        {
            string pathFileLamMo = Path.Combine(pathProject, "pathFileChuKyLamMo.png");
            Color mauNen = Color.White;
            MakeImageTransparent(pathFileImg, pathFileLamMo, mauNen);
            iTextSharp.text.Image image = iTextSharp.text.Image.GetInstance(File.ReadAllBytes(pathFileLamMo));
            image.ScaleAbsolute(chuKy.chieuRong, chuKy.chieuDai);
            appearance.Image = image;
            appearance.Layer2Text = "";
        }

        /// <summary>
        /// Signs sourcePDF once per ChuKy entry, replacing the file after each pass so that
        /// signatures build up, and then returns the final file's bytes.
        /// </summary>
        private byte[] addChuKyVaoPDF(X509Certificate2 x509, string sourcePDF, List<ChuKy> lsChuKy, string pathFileImg)
        {
            Org.BouncyCastle.X509.X509CertificateParser parser = new Org.BouncyCastle.X509.X509CertificateParser();
            // The chain holds only the signer's certificate, converted to BouncyCastle form.
            Org.BouncyCastle.X509.X509Certificate[] chain = new Org.BouncyCastle.X509.X509Certificate[] { parser.ReadCertificate(x509.RawData) };
            // Signs with the certificate's private key using a SHA-1 digest.
            IExternalSignature externalSignature = new X509Certificate2Signature(x509, "SHA-1");
            CertificateInfo.X509Name subject = new CertificateInfo.X509Name(x509.Subject);
            // CN and L from the subject become the contact and location; either can be null if the
            // subject has no such field.
            string tenNguoiKy = subject.GetField("CN");
            string diaDiem = subject.GetField("L");
            int soThuTu = 0;
            // Taken once, so every signature in the batch carries the same signing date.
            DateTime ngayKy = DateTime.Now;
            foreach (ChuKy chuKy in lsChuKy)
            {
                string fileXuat = Path.Combine(pathProject, string.Format("fileXuat{0}.pdf", soThuTu++));
                PdfReader reader = new PdfReader(sourcePDF);
                FileStream output = new FileStream(fileXuat, FileMode.Create);
                // The final true opens the stamper in append mode, which keeps signatures from
                // earlier passes valid when the next one is added.
                PdfStamper stamper = PdfStamper.CreateSignature(reader, output, '\0', null, true);
                PdfSignatureAppearance appearance = stamper.SignatureAppearance;
                appearance.Reason = chuKy.lyDo;
                appearance.Location = diaDiem;
                appearance.Contact = tenNguoiKy;
                appearance.SignDate = ngayKy;
                if (!string.IsNullOrWhiteSpace(pathFileImg))
                {
                    taoImgChuKy(chuKy, appearance, pathFileImg);
                }
                else
                {
                    taoTextChuKy(chuKy, appearance, tenNguoiKy);
                }
                // The lower-left corner is (toaDoX, toaDoY), and the size is chieuRong by
                // chieuDai; for example x=100, y=50, w=150, h=60 gives a box from (100,50) to
                // (250,110).
                iTextSharp.text.Rectangle rect = new iTextSharp.text.Rectangle(chuKy.toaDoX, chuKy.toaDoY, chuKy.chieuRong + chuKy.toaDoX, chuKy.chieuDai + chuKy.toaDoY, 0);
                rect.Border = iTextSharp.text.Rectangle.BOX;
                rect.BorderColor = new iTextSharp.text.BaseColor(0, 0, 0);
                rect.BorderWidth = 5f;
                // soThuTu was already incremented when naming the output file, so two entries
                // produce fields "Signature 1 - …" and "Signature 2 - …" and files fileXuat0.pdf
                // and fileXuat1.pdf.
                string tenField = string.Format("Signature {0} - {1}", soThuTu, chuKy.idChiTiet);
                appearance.SetVisibleSignature(rect, chuKy.soTrang, tenField);
                // Detached CMS signature with no CRL, OCSP or timestamp; an estimated size of 0
                // lets iText choose the space it reserves.
                MakeSignature.SignDetached(appearance, externalSignature, chain, null, null, null, 0, CryptoStandard.CMS);
                if (output != null)
                {
                    output.Close();
                    output.Dispose();
                }
                if (reader != null)
                {
                    reader.Close();
                    reader.Dispose();
                }
                if (stamper != null)
                {
                    stamper.Close();
                    stamper.Dispose();
                }
                // Replaces the source with this pass's output, so the next entry signs on top of
                // it.
                File.Delete(sourcePDF);
                File.Copy(fileXuat, sourcePDF);
                File.Delete(fileXuat);
            }
            // Reads the fully signed source file into memory, for sending to the client as one
            // binary message.
            using (StreamReader streamReader = new StreamReader(sourcePDF))
            {
                using (MemoryStream memoryStream = new MemoryStream())
                {
                    streamReader.BaseStream.CopyTo(memoryStream);
                    return memoryStream.ToArray();
                }
            }
        }

        /// <summary>
        /// Builds a red description-only appearance in Arial, loaded from the Windows fonts folder
        /// with Identity-H encoding so that Unicode text renders.
        /// </summary>
        private void taoTextChuKy(ChuKy chuKy, PdfSignatureAppearance appearance, string tenCty)
        {
            appearance.SignatureRenderingMode = PdfSignatureAppearance.RenderingMode.DESCRIPTION;
            BaseFont baseFont = BaseFont.CreateFont(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "ARIAL.TTF"), "Identity-H", false);
            if (string.IsNullOrWhiteSpace(chuKy.textOpChungNhan))
            {
                // With no custom text, it shows three lines (a validity note, the signer name and
                // the current time in dd/MM/yyyy HH:mm) in 10pt bold; this time is read separately
                // from the signature's SignDate.
                appearance.Layer2Text = string.Format("Signature valid\nKý bởi: {0}\nKý ngày: {1}", tenCty, DateTime.Now.ToString("dd/MM/yyyy HH:mm"));
                appearance.Layer2Font = new iTextSharp.text.Font(baseFont, 10f, iTextSharp.text.Font.BOLD);
                appearance.Layer2Font.Color = iTextSharp.text.BaseColor.RED;
                return;
            }
            // Custom text is used as given, in 9pt normal weight.
            appearance.Layer2Text = chuKy.textOpChungNhan;
            appearance.Layer2Font = new iTextSharp.text.Font(baseFont, 9f, iTextSharp.text.Font.NORMAL);
            appearance.Layer2Font.Color = iTextSharp.text.BaseColor.RED;
        }

        /// <summary>
        /// Appends one line to Logs\ServiceLog.txt under pathProject, creating both if needed; it
        /// writes only in debug mode or when luonGhi is true, and every call here passes false.
        /// </summary>
        private void WriteToFile(string Message, bool? luonGhi = false)
        {
            if (!cheDoDebug && luonGhi != true)
            {
                return;
            }
            string thuMucLog = Path.Combine(pathProject, "Logs");
            if (!Directory.Exists(thuMucLog))
            {
                Directory.CreateDirectory(thuMucLog);
            }
            string fileLog = Path.Combine(thuMucLog, "ServiceLog.txt");
            if (!File.Exists(fileLog))
            {
                using (StreamWriter writer = File.CreateText(fileLog))
                {
                    writer.WriteLine(Message);
                }
            }
            else
            {
                using (StreamWriter writer = File.AppendText(fileLog))
                {
                    writer.WriteLine(Message);
                }
            }
        }
    }
}
