/*
 * These tests call HostSocket's private signing and image helpers through reflection, using a
 * newly generated self-signed certificate and a hand-built two-page PDF, and then inspect the
 * signed bytes. Each test gets its own HostSocket and its own GUID-named temporary folder for
 * input and output files. TaoCert also stores the BouncyCastle form of the certificate in certBC,
 * so a test must call it before SoChuKyHopLe, which checks every signature in the output against
 * that certificate.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using AppChuKySo.Model;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Xunit;

namespace AppChuKySo.Tests
{
    public class HostSocketTests
    {
        private readonly HostSocket host = new HostSocket();
        private readonly string thuMuc = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        /// <summary>
        /// Set by TaoCert and read by SoChuKyHopLe as the certificate every signer must verify
        /// against.
        /// </summary>
        private Org.BouncyCastle.X509.X509Certificate certBC;

        [Fact]
        public void KyHaiChuKyBangChu_MoiChuKyDeuHopLe()
        {
            // There are two entries with the same idChiTiet on pages 1 and 2; only the second one
            // sets textOpChungNhan.
            List<ChuKy> lsChuKy = new List<ChuKy>
            {
                new ChuKy { idChiTiet = 7, lyDo = "Duyệt", toaDoX = 50, toaDoY = 50, chieuRong = 200, chieuDai = 60, soTrang = 1 },
                new ChuKy { idChiTiet = 7, lyDo = "Duyệt", toaDoX = 300, toaDoY = 50, chieuRong = 200, chieuDai = 60, soTrang = 2, textOpChungNhan = "Đã chứng nhận" }
            };
            // Arguments are the certificate, the source PDF path, the signature list and an image
            // path; "" means no image. The call returns the signed file as bytes.
            byte[] fileDaKy = (byte[])GoiHam("addChuKyVaoPDF", TaoCert(), TaoPdfHaiTrang(), lsChuKy, "");

            // ISO-8859-1 maps each byte to exactly one char, so string positions equal byte
            // offsets; SoChuKyHopLe relies on this for Substring.
            string noiDung = Encoding.GetEncoding("ISO-8859-1").GetString(fileDaKy);
            // The expected field names are the 1-based position in the list followed by idChiTiet,
            // written as PDF literal strings.
            Assert.Contains("(Signature 1 - 7)", noiDung);
            Assert.Contains("(Signature 2 - 7)", noiDung);
            Assert.Equal(2, SoChuKyHopLe(fileDaKy));
        }

        [Fact]
        public void KyBangAnh_NenTrangThanhTrongSuot()
        {
            string anh = Path.Combine(thuMuc, "anh.png");
            // This is a 2x1 image with a white pixel on the left and a red pixel on the right.
            using (Bitmap bitmap = new Bitmap(2, 1))
            {
                bitmap.SetPixel(0, 0, Color.White);
                bitmap.SetPixel(1, 0, Color.Red);
                bitmap.Save(anh, ImageFormat.Png);
            }
            string anhLamMo = Path.Combine(thuMuc, "anhLamMo.png");
            GoiHam("MakeImageTransparent", anh, anhLamMo, Color.White);
            using (Bitmap ketQua = new Bitmap(anhLamMo))
            {
                Assert.Equal(0, ketQua.GetPixel(0, 0).A);
                // Comparing with ToArgb also checks alpha, so the red pixel must stay fully
                // opaque.
                Assert.Equal(Color.Red.ToArgb(), ketQua.GetPixel(1, 0).ToArgb());
            }

            List<ChuKy> lsChuKy = new List<ChuKy> { new ChuKy { idChiTiet = 3, toaDoX = 50, toaDoY = 50, chieuRong = 100, chieuDai = 40, soTrang = 1 } };
            // The transparent PNG from above is used as the signature image.
            byte[] fileDaKy = (byte[])GoiHam("addChuKyVaoPDF", TaoCert(), TaoPdfHaiTrang(), lsChuKy, anhLamMo);
            Assert.Equal(1, SoChuKyHopLe(fileDaKy));
        }

        private object GoiHam(string tenHam, params object[] thamSo)
        {
            try
            {
                // Only private instance methods are searched, by name alone.
                return typeof(HostSocket).GetMethod(tenHam, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(host, thamSo);
            }
            catch (TargetInvocationException ex)
            {
                // Invoke wraps whatever the method throws, so the inner exception is rethrown and
                // the test reports HostSocket's own error.
                throw ex.InnerException;
            }
        }

        // Chứng thư tự ký có khóa riêng, đóng gói PKCS#12 bằng 3DES và SHA-1 để Mono đọc được.
        private X509Certificate2 TaoCert()
        {
            RsaKeyPairGenerator taoKhoa = new RsaKeyPairGenerator();
            // Generates a 2048-bit RSA key.
            taoKhoa.Init(new Org.BouncyCastle.Crypto.KeyGenerationParameters(new SecureRandom(), 2048));
            Org.BouncyCastle.Crypto.AsymmetricCipherKeyPair khoa = taoKhoa.GenerateKeyPair();
            X509Name ten = new X509Name("CN=Nguyen Van A, L=Ha Noi");
            Org.BouncyCastle.X509.X509V3CertificateGenerator taoCert = new Org.BouncyCastle.X509.X509V3CertificateGenerator();
            taoCert.SetSerialNumber(BigInteger.One);
            taoCert.SetIssuerDN(ten);
            taoCert.SetSubjectDN(ten);
            // The validity window runs from a day before now to a day after, so the certificate is
            // already valid at signing time.
            taoCert.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            taoCert.SetNotAfter(DateTime.UtcNow.AddDays(1));
            taoCert.SetPublicKey(khoa.Public);
            certBC = taoCert.Generate(new Asn1SignatureFactory("SHA256WITHRSA", khoa.Private));
            Pkcs12Store kho = new Pkcs12StoreBuilder()
                .SetKeyAlgorithm(PkcsObjectIdentifiers.PbeWithShaAnd3KeyTripleDesCbc)
                .SetCertAlgorithm(PkcsObjectIdentifiers.PbeWithShaAnd3KeyTripleDesCbc)
                .Build();
            kho.SetKeyEntry("cert", new AsymmetricKeyEntry(khoa.Private), new[] { new X509CertificateEntry(certBC) });
            using (MemoryStream p12 = new MemoryStream())
            {
                kho.Save(p12, "matkhau".ToCharArray(), new SecureRandom());
                // The password must be the same one used in Save.
                return new X509Certificate2(p12.ToArray(), "matkhau", X509KeyStorageFlags.Exportable);
            }
        }

        private string TaoPdfHaiTrang()
        {
            // The objects are numbered 1 to 4 by position: Catalog, then Pages, then two A4-sized
            // Page objects of 595x842 points.
            string[] doiTuong =
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R 4 0 R] /Count 2 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] >>"
            };
            StringBuilder pdf = new StringBuilder("%PDF-1.4\n");
            // The header "0 5" declares five entries: object 0, which is free with generation
            // 65535, plus one entry per object.
            StringBuilder xref = new StringBuilder("xref\n0 5\n0000000000 65535 f \n");
            for (int i = 0; i < doiTuong.Length; i++)
            {
                // The offset is recorded before the object is appended. Each entry is 20 bytes,
                // and the first one reads 0000000009 because "%PDF-1.4\n" is 9 characters.
                xref.AppendFormat("{0:D10} 00000 n \n", pdf.Length);
                pdf.AppendFormat("{0} 0 obj\n{1}\nendobj\n", i + 1, doiTuong[i]);
            }
            // startxref must give the offset of the "xref" keyword.
            int viTriXref = pdf.Length;
            pdf.Append(xref).AppendFormat("trailer\n<< /Size 5 /Root 1 0 R >>\nstartxref\n{0}\n%%EOF\n", viTriXref);
            string duongDan = Path.Combine(thuMuc, "nguon.pdf");
            // Every character is ASCII, so StringBuilder lengths equal the byte offsets written
            // into the xref table.
            File.WriteAllText(duongDan, pdf.ToString(), Encoding.ASCII);
            return duongDan;
        }

        // Kiểm từng chữ ký: CMS trong /Contents phải khớp với các byte trong /ByteRange và với chứng thư.
        private int SoChuKyHopLe(byte[] pdf)
        {
            string noiDung = Encoding.GetEncoding("ISO-8859-1").GetString(pdf);
            // The four numbers are the start and length of the bytes before /Contents, then the
            // start and length of the bytes after it.
            MatchCollection dsByteRange = Regex.Matches(noiDung, @"/ByteRange\s*\[\s*(\d+)\s+(\d+)\s+(\d+)\s+(\d+)\s*\]");
            foreach (Match byteRange in dsByteRange)
            {
                int[] so = Enumerable.Range(1, 4).Select(i => int.Parse(byteRange.Groups[i].Value)).ToArray();
                // The signed data is both ranges joined together, which is the whole file except
                // the /Contents hex string.
                byte[] duLieuKy = pdf.Skip(so[0]).Take(so[1]).Concat(pdf.Skip(so[2]).Take(so[3])).ToArray();
                // The hex string fills the gap between the ranges. +1 skips '<' and -2 drops both
                // brackets: for [0 100 2102 300], '<' is at 100, the hex is 2000 chars from 101,
                // and '>' is at 2101.
                string hex = noiDung.Substring(so[0] + so[1] + 1, so[2] - so[0] - so[1] - 2);
                // Two hex digits make one byte.
                byte[] cms = Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
                // The CMS is detached, so the signed content is supplied separately from the
                // signature bytes.
                CmsSignedData duLieuCms = new CmsSignedData(new CmsProcessableByteArray(duLieuKy), cms);
                Assert.All(duLieuCms.GetSignerInfos().GetSigners(), nguoiKy => Assert.True(nguoiKy.Verify(certBC)));
            }
            // This counts the signatures found. A signature that fails verification makes the
            // Assert throw; it does not lower the count.
            return dsByteRange.Count;
        }
    }
}
