// Stand-in for iTextSharp 5, which NuGet does not serve here. It holds only the members that src/ calls,
// in iTextSharp 5's namespaces, and each hands on to iTextSharp.LGPLv2.Core (reached through the extern alias lgpl).
extern alias lgpl;

using System;
using System.Collections.Generic;
using System.IO;

namespace iTextSharp.text
{
    public class Rectangle
    {
        internal readonly lgpl::iTextSharp.text.Rectangle Inner;

        internal Rectangle(lgpl::iTextSharp.text.Rectangle inner)
        {
            Inner = inner;
        }

        public Rectangle(float llx, float lly, float urx, float ury)
            : this(new lgpl::iTextSharp.text.Rectangle(llx, lly, urx, ury))
        {
        }

        public float Width
        {
            get { return Inner.Width; }
        }

        public float Height
        {
            get { return Inner.Height; }
        }
    }

    public class Image
    {
        internal readonly lgpl::iTextSharp.text.Image Inner;

        private Image(lgpl::iTextSharp.text.Image inner)
        {
            Inner = inner;
        }

        public static Image GetInstance(string filename)
        {
            return new Image(lgpl::iTextSharp.text.Image.GetInstance(filename));
        }
    }

    public class Font
    {
        public const int NORMAL = lgpl::iTextSharp.text.Font.NORMAL;

        internal readonly lgpl::iTextSharp.text.Font Inner;

        public Font(pdf.BaseFont bf, float size, int style)
        {
            Inner = new lgpl::iTextSharp.text.Font(bf.Inner, size, style);
        }
    }
}

namespace iTextSharp.text.pdf
{
    public class BaseFont
    {
        public const string HELVETICA_BOLD = lgpl::iTextSharp.text.pdf.BaseFont.HELVETICA_BOLD;
        public const string CP1252 = lgpl::iTextSharp.text.pdf.BaseFont.CP1252;
        public const bool NOT_EMBEDDED = lgpl::iTextSharp.text.pdf.BaseFont.NOT_EMBEDDED;

        internal readonly lgpl::iTextSharp.text.pdf.BaseFont Inner;

        private BaseFont(lgpl::iTextSharp.text.pdf.BaseFont inner)
        {
            Inner = inner;
        }

        public static BaseFont CreateFont(string name, string encoding, bool embedded)
        {
            return new BaseFont(lgpl::iTextSharp.text.pdf.BaseFont.CreateFont(name, encoding, embedded));
        }
    }

    public class PdfDictionary
    {
        internal readonly lgpl::iTextSharp.text.pdf.PdfDictionary Inner;

        internal PdfDictionary(lgpl::iTextSharp.text.pdf.PdfDictionary inner)
        {
            Inner = inner;
        }
    }

    public class PdfReader : IDisposable
    {
        internal readonly lgpl::iTextSharp.text.pdf.PdfReader Inner;

        public PdfReader(byte[] pdfIn)
        {
            Inner = new lgpl::iTextSharp.text.pdf.PdfReader(pdfIn);
        }

        public PdfReader(Stream isp)
        {
            Inner = new lgpl::iTextSharp.text.pdf.PdfReader(isp, true);
        }

        public int NumberOfPages
        {
            get { return Inner.NumberOfPages; }
        }

        public PdfDictionary GetPageN(int pageNum)
        {
            return new PdfDictionary(Inner.GetPageN(pageNum));
        }

        public Rectangle GetPageSize(int index)
        {
            return new Rectangle(Inner.GetPageSize(index));
        }

        public void Dispose()
        {
            Inner.Dispose();
        }
    }

    public class PdfStamper : IDisposable
    {
        private readonly lgpl::iTextSharp.text.pdf.PdfStamper inner;

        private PdfStamper(lgpl::iTextSharp.text.pdf.PdfStamper inner)
        {
            this.inner = inner;
            SignatureAppearance = new PdfSignatureAppearance(inner.SignatureAppearance);
        }

        public static PdfStamper CreateSignature(PdfReader reader, Stream os, char pdfVersion)
        {
            return new PdfStamper(lgpl::iTextSharp.text.pdf.PdfStamper.CreateSignature(reader.Inner, os, pdfVersion));
        }

        public static PdfStamper CreateSignature(PdfReader reader, Stream os, char pdfVersion, string tempFile, bool append)
        {
            return new PdfStamper(lgpl::iTextSharp.text.pdf.PdfStamper.CreateSignature(reader.Inner, os, pdfVersion, tempFile, append));
        }

        public PdfSignatureAppearance SignatureAppearance { get; }

        public void Dispose()
        {
            // MakeSignature has already closed a signed document; closing it again throws
            if (!SignatureAppearance.Inner.IsPreClosed())
            {
                inner.Dispose();
            }
        }
    }

    public class PdfSignatureAppearance
    {
        public enum RenderingMode
        {
            DESCRIPTION
        }

        internal readonly lgpl::iTextSharp.text.pdf.PdfSignatureAppearance Inner;

        internal PdfSignatureAppearance(lgpl::iTextSharp.text.pdf.PdfSignatureAppearance inner)
        {
            Inner = inner;
        }

        public RenderingMode SignatureRenderingMode
        {
            // Ignores the value and always selects description-only rendering; iTextSharp 5 stores
            // the given mode, which may also be a name or graphic mode.
            set { Inner.Render = lgpl::iTextSharp.text.pdf.PdfSignatureAppearance.SignatureRender.Description; }
        }

        public Image Image
        {
            set { Inner.Image = value.Inner; }
        }

        public DateTime SignDate
        {
            set { Inner.SignDate = value; }
        }

        public Font Layer2Font
        {
            set { Inner.Layer2Font = value.Inner; }
        }

        public void SetVisibleSignature(Rectangle pageRect, int page, string fieldName)
        {
            Inner.SetVisibleSignature(pageRect.Inner, page, fieldName);
        }
    }
}

namespace iTextSharp.text.pdf.security
{
    public interface IExternalSignature
    {
        string GetHashAlgorithm();

        string GetEncryptionAlgorithm();

        byte[] Sign(byte[] message);
    }

    public enum CryptoStandard
    {
        CMS
    }

    public static class MakeSignature
    {
        public static void SignDetached(PdfSignatureAppearance sap, IExternalSignature externalSignature,
            ICollection<Org.BouncyCastle.X509.X509Certificate> chain, ICollection<lgpl::iTextSharp.text.pdf.security.ICrlClient> crlList,
            lgpl::iTextSharp.text.pdf.IOcspClient ocspClient, lgpl::iTextSharp.text.pdf.ITsaClient tsaClient, int estimatedSize, CryptoStandard sigtype)
        {
            // sigtype is not passed on, so CMS is always used; iTextSharp 5 honours the given
            // standard, which may also be CADES.
            lgpl::iTextSharp.text.pdf.security.MakeSignature.SignDetached(sap.Inner, new ExternalSignature(externalSignature), chain,
                crlList, ocspClient, tsaClient, estimatedSize, lgpl::iTextSharp.text.pdf.security.CryptoStandard.Cms);
        }

        private class ExternalSignature : lgpl::iTextSharp.text.pdf.security.IExternalSignature
        {
            private readonly IExternalSignature signature;

            public ExternalSignature(IExternalSignature signature)
            {
                this.signature = signature;
            }

            public string GetHashAlgorithm()
            {
                return signature.GetHashAlgorithm();
            }

            public string GetEncryptionAlgorithm()
            {
                return signature.GetEncryptionAlgorithm();
            }

            public byte[] Sign(byte[] message)
            {
                return signature.Sign(message);
            }
        }
    }
}
