/*
 * Signs a PDF file with GemBox.Pdf and returns the signed bytes as a read-only MemoryStream. The
 * signer is either an X509Certificate2 or a PKCS#11 token identity chosen by subject common name.
 * Both signDocument overloads follow the same path: add a signature field, optionally render a PNG
 * appearance with System.Drawing, sign as CAdES at PAdES B-B, then save to memory. Placement comes
 * from a caller-supplied SignaturePosition or from configured X/Y expressions, which
 * SignatureExpressionEvaluator computes from page-size macros before they are clamped onto the
 * page. When the configuration asks for all pages, the field gets no page rectangle and the same
 * image is instead drawn into every page's content.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Resources;
using System.Security.Cryptography.X509Certificates;
using GemBox.Pdf;
using GemBox.Pdf.Annotations;
using GemBox.Pdf.Content;
using GemBox.Pdf.Forms;
using GemBox.Pdf.Security;
using ValreVik.config;
using ValreVik.resources;

namespace com.solvivo.signature
{
	/// <summary>
	/// Use GemBox.Pdf for digital signing
	/// </summary>
	public class SignPDF
	{
		#region GemBox.Pdf license
		/// <summary>
		/// Passed to ComponentInfo.SetLicense at the start of each signDocument call, before any
		/// other GemBox object is created.
		/// </summary>
		private const String GEMBOX_LICENSE = "YOUR-GEMBOX-PDF-LICENSE-KEY";
		#endregion

		/// <summary>
		/// Performs the document sign with a certificate
		/// </summary>
		public static MemoryStream signDocument(X509Certificate2 certificate, string reason, string location, String file, SignaturePosition position = null)
		{
			ComponentInfo.SetLicense(GEMBOX_LICENSE);

			// Runs before the PDF is loaded, so if it throws the file is never opened.
			LogicalCertificateStore.ValidatePrivateKey(certificate);
			using (PdfDocument document = PdfDocument.Load(file))
			{
				DSCConfigXML config = DSCConfigXML.Instance;
				SignaturePosition resolvedPosition;
				PdfSignatureField field = CreateSignatureField(document, config, position, out resolvedPosition);
				// A null certificate yields an empty signer name, and a blank simple name falls
				// back to the full subject; the text rendering later substitutes an "unknown
				// signer" label for an empty name.
				string signerName = certificate == null
					? String.Empty
					: certificate.GetNameInfo(X509NameType.SimpleName, false);
				if (String.IsNullOrWhiteSpace(signerName) && certificate != null)
					signerName = certificate.Subject;
				string certificateSubject = certificate == null ? String.Empty : certificate.Subject;
				// ConfigureAppearance returns null when the signature is hidden, which the using
				// statement accepts; when it does return a stream, that stream is disposed only
				// after SaveToMemory has returned.
				using (MemoryStream imageStream = ConfigureAppearance(document, field, config, resolvedPosition, signerName, certificateSubject, reason, location))
				{
					PdfSigner signer = new PdfSigner(new PdfDigitalId(certificate));
					signer.SignatureFormat = PdfSignatureFormat.CAdES;
					signer.SignatureLevel = PdfSignatureLevel.PAdES_B_B;
					field.Sign(signer);

					// Returning inside both using blocks is fine: SaveToMemory copies the bytes
					// into a new array before the document and image stream are disposed.
					return SaveToMemory(document);
				}
			}
		}

		/// <summary>
		/// Performs the document sign with a smartcard
		/// </summary>
		public static MemoryStream signDocument(DSCConfigXML config, string reason, string location, String file,
			String pin, String subjectCN, out String subject, SignaturePosition position = null)
		{
			ComponentInfo.SetLicense(GEMBOX_LICENSE);

			string pkcs11LibraryPath = Pkcs11ProviderDetector.ResolveLibraryPath();

			using (PdfPkcs11Module pkcs11 = new PdfPkcs11Module(pkcs11LibraryPath, true))
			{
				// Only the first token reported by the module is used, even when several are
				// present.
				PdfPkcs11Token token = pkcs11.Tokens[0];

				// Login to token.
				token.Login(pin);

				// Logout sits in finally so the session is closed even when selecting the
				// identity, loading the file or signing throws; if Login itself throws, Logout is
				// not reached.
				try
				{
					// Single throws when no identity or more than one identity has a common name
					// exactly equal to subjectCN (case-sensitive), so an ambiguous token fails
					// instead of picking one.
					PdfPkcs11DigitalId digitalId = token.DigitalIds.Single(id =>
						id.Certificate != null && id.Certificate.SubjectCommonName == subjectCN);
					subject = digitalId.Certificate.Subject;

					using (PdfDocument document = PdfDocument.Load(file))
					{
						PdfSignatureField field = CreateSignatureField(document, config, position, out SignaturePosition resolvedPosition);
						// Unlike the certificate overload, there is no fallback to the full
						// subject when the common name is empty.
						string signerName = digitalId.Certificate.SubjectCommonName;
						string certificateSubject = digitalId.Certificate.Subject;
						using (MemoryStream imageStream = ConfigureAppearance(document, field, config, resolvedPosition, signerName, certificateSubject, reason, location))
						{
							PdfSigner signer = new PdfSigner(digitalId);
							signer.SignatureFormat = PdfSignatureFormat.CAdES;
							signer.SignatureLevel = PdfSignatureLevel.PAdES_B_B;
							field.Sign(signer);
							return SaveToMemory(document);
						}
					}
				}
				finally
				{
					token.Logout();
				}
			}
		}

		/// <summary>
		/// Leaves resolvedPosition null when the signature is hidden or drawn on all pages;
		/// ConfigureAppearance then sizes the image from the config. A caller position replaces the
		/// configured page and rectangle entirely and is not clamped.
		/// </summary>
		private static PdfSignatureField CreateSignatureField(
			PdfDocument document,
			DSCConfigXML config,
			SignaturePosition position,
			out SignaturePosition resolvedPosition
		)
		{
			resolvedPosition = null;

			if (!config.ShowSignature || IsAllPages(config))
				return document.Form.Fields.AddSignature();

			resolvedPosition = position ?? ResolveConfiguredPosition(
				document,
				config,
				ResolveConfiguredPageIndex(document, config)
			);

			return document.Form.Fields.AddSignature(
				document.Pages[resolvedPosition.PageIndex],
				resolvedPosition.X,
				resolvedPosition.Y,
				resolvedPosition.Width,
				resolvedPosition.Height
			);
		}

		/// <summary>
		/// Throws on an empty document. Only "first" (any case) selects page 0; every other value,
		/// including null, selects the last page, e.g. index 4 for a five-page file.
		/// </summary>
		public static int ResolveConfiguredPageIndex(PdfDocument document, DSCConfigXML config)
		{
			if (document.Pages.Count == 0)
				throw new InvalidOperationException("The PDF document has no pages.");

			if (String.Equals(config.SignaturePage, "first", StringComparison.OrdinalIgnoreCase))
				return 0;

			return document.Pages.Count - 1;
		}

		private static bool IsAllPages(DSCConfigXML config)
		{
			return config != null && (
				String.Equals(config.SignaturePage, "all pages", StringComparison.OrdinalIgnoreCase) ||
				String.Equals(config.SignaturePage, "all", StringComparison.OrdinalIgnoreCase)
			);
		}

		/// <summary>
		/// X and Y expressions are evaluated against macros for the signature and page sizes, then
		/// clamped so the box stays on the page. Example: page 595×842, signature 200×80, X
		/// "PAGE_WIDTH - SIGN_WIDTH - 20" gives 375, kept; an X of 500 is cut to 395. When the
		/// signature is wider than the page, the upper bound becomes 0 and X is forced to 0.
		/// Evaluation errors propagate to the signing call.
		/// </summary>
		public static SignaturePosition ResolveConfiguredPosition(PdfDocument document, DSCConfigXML config, int pageIndex)
		{
			PdfPage page = document.Pages[pageIndex];
			double pageWidth = page.Size.Width;
			double pageHeight = page.Size.Height;
			// Width and height are at least 1, which keeps the macros and the clamping bounds
			// positive.
			double signatureWidth = Math.Max(1, config.SignatureWidth);
			double signatureHeight = Math.Max(1, config.SignatureHeight);
			Dictionary<string, double> macros = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
			{
				{ "SIGN_WIDTH", signatureWidth },
				{ "SIGN_HEIGHT", signatureHeight },
				{ "PAGE_WIDTH", pageWidth },
				{ "PAGE_HEIGHT", pageHeight },
				{ "PAGE_CENTER", pageWidth / 2 },
				{ "PAGE_MIDDLE", pageHeight / 2 }
			};
			SignatureExpressionEvaluator evaluator = new SignatureExpressionEvaluator();
			double x = evaluator.Evaluate(config.SignatureExprX, macros);
			double y = evaluator.Evaluate(config.SignatureExprY, macros);
			x = Math.Max(0, Math.Min(Math.Max(0, pageWidth - signatureWidth), x));
			y = Math.Max(0, Math.Min(Math.Max(0, pageHeight - signatureHeight), y));
			return new SignaturePosition
			{
				PageIndex = pageIndex,
				X = x,
				Y = y,
				Width = signatureWidth,
				Height = signatureHeight
			};
		}

		/// <summary>
		/// Sets reason and location on the field and builds the image. In all-pages mode one image,
		/// sized from the config, is stamped onto every page at each page's own resolved position,
		/// so pages of different sizes get different coordinates. Otherwise the image becomes the
		/// field icon. The returned stream is the one PdfImage was loaded from, so the caller keeps
		/// it alive.
		/// </summary>
		private static MemoryStream ConfigureAppearance(
			PdfDocument document,
			PdfSignatureField field,
			DSCConfigXML config,
			SignaturePosition position,
			string signerName,
			string certificateSubject,
			string reason,
			string location)
		{
			if (!config.ShowSignature)
				return null;

			PdfSignatureAppearance appearance = field.Appearance;
			appearance.Reason = reason ?? String.Empty;
			appearance.Location = location ?? String.Empty;

			double signatureWidth = position == null ? config.SignatureWidth : position.Width;
			double signatureHeight = position == null ? config.SignatureHeight : position.Height;
			MemoryStream imageStream = CreateSignatureAppearance(
				config,
				signerName,
				certificateSubject,
				reason,
				location,
				signatureWidth,
				signatureHeight
			);
			PdfImage image = PdfImage.Load(imageStream);

			if (IsAllPages(config))
			{
				for (int i = 0; i < document.Pages.Count; i++)
				{
					SignaturePosition pagePosition = ResolveConfiguredPosition(document, config, i);
					PdfPage page = document.Pages[i];
					page.Content.DrawImage(
						image,
						new PdfPoint(pagePosition.X, pagePosition.Y),
						new PdfSize(pagePosition.Width, pagePosition.Height)
					);
				}
			}
			else
			{
				// The icon is stretched to fill the field without keeping its proportions and is
				// centred, with no generated text. The canvas already has roughly the field's
				// aspect ratio, so the distortion stays small unless the canvas width was clamped.
				appearance.Icon = image;
				appearance.IconScaleCondition = PdfScaleCondition.Always;
				appearance.IconScaleProportional = false;
				appearance.IconAlignment = new PdfPoint(0.5, 0.5);
				appearance.TextPlacement = PdfTextPlacement.IconOnly;
			}

			return imageStream;
		}

		/// <summary>
		/// Passes an empty certificate subject, so the preview has no certificate footer. The
		/// Bitmap copy is needed because an Image from Image.FromStream depends on its stream,
		/// which is disposed here.
		/// </summary>
		public static Bitmap CreateSignatureAppearancePreview(
			DSCConfigXML config,
			string signerName,
			string reason,
			string location,
			double signatureWidth,
			double signatureHeight)
		{
			using (MemoryStream imageStream = CreateSignatureAppearance(
				config,
				signerName,
				String.Empty,
				reason,
				location,
				signatureWidth,
				signatureHeight
			))
			using (Image image = Image.FromStream(imageStream))
			{
				return new Bitmap(image);
			}
		}

		/// <summary>
		/// Renders at a fixed height of 600 px, with the width following the signature's aspect
		/// ratio and clamped to 700–2400. Example: 200×80 gives ratio 2.5 and a width of 1500;
		/// 100×100 gives 600, raised to 700. Drawing order is watermark, then text, then border, so
		/// the border stays on top. The timestamp is DateTimeOffset.Now at render time. The PNG
		/// keeps the transparent background, and the stream is rewound for the reader.
		/// </summary>
		private static MemoryStream CreateSignatureAppearance(
			DSCConfigXML config,
			string signerName,
			string certificateSubject,
			string reason,
			string location,
			double signatureWidth,
			double signatureHeight)
		{
			double safeWidth = Math.Max(1, signatureWidth);
			double safeHeight = Math.Max(1, signatureHeight);
			double aspectRatio = safeWidth / safeHeight;
			int canvasHeight = 600;
			int canvasWidth = (int)Math.Round(canvasHeight * aspectRatio);
			canvasWidth = Math.Max(700, Math.Min(2400, canvasWidth));

			using (Bitmap bmp = new Bitmap(canvasWidth, canvasHeight, PixelFormat.Format32bppArgb))
			{
				using (Graphics g = Graphics.FromImage(bmp))
				{
					g.Clear(Color.Transparent);

					g.SmoothingMode = SmoothingMode.AntiAlias;
					g.InterpolationMode = InterpolationMode.HighQualityBicubic;
					g.PixelOffsetMode = PixelOffsetMode.HighQuality;
					g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;

					DrawWatermark(g, config, canvasWidth, canvasHeight);
					DrawSignatureText(
						g,
						canvasWidth,
						canvasHeight,
						signerName,
						certificateSubject,
						reason,
						location,
						DateTimeOffset.Now
					);

					float borderWidth = 2f;

					using (Pen borderPen = new Pen(Color.FromArgb(120, 70, 70, 70), borderWidth))
					{
						// The rectangle is inset by half the pen width so the whole 2-pixel stroke
						// stays inside the canvas.
						g.DrawRectangle(
							borderPen,
							borderWidth / 2f,
							borderWidth / 2f,
							canvasWidth - borderWidth,
							canvasHeight - borderWidth
						);
					}
				}

				MemoryStream pngStream = new MemoryStream();
				bmp.Save(pngStream, ImageFormat.Png);

				pngStream.Position = 0;
				return pngStream;
			}
		}

		/// <summary>
		/// Draws nothing when the watermark is disabled, the path is blank or missing, or when the
		/// clamped opacity or scale is 0. Matrix33 multiplies each pixel's alpha by the opacity.
		/// The image is fitted inside scale × canvas, keeping its proportions, and centred.
		/// Example: canvas 1500×600, scale 0.5, image 1000×500: box 750×300, ratio min(0.75,
		/// 0.6)=0.6, drawn 600×300 at (450, 150).
		/// </summary>
		private static void DrawWatermark(
			Graphics g,
			DSCConfigXML config,
			int canvasWidth,
			int canvasHeight)
		{
			if (!config.AddWatermarkToSignature ||
				String.IsNullOrWhiteSpace(config.WatermarkImage) ||
				!File.Exists(config.WatermarkImage))
				return;

			double opacity = Math.Max(0, Math.Min(1, config.WatermarkOpacity));
			double scale = Math.Max(0, Math.Min(1, config.WatermarkScale));

			if (opacity <= 0 || scale <= 0)
				return;

			try
			{
				using (Image watermark = Image.FromFile(config.WatermarkImage))
				using (ImageAttributes attributes = new ImageAttributes())
				{
					ColorMatrix matrix = new ColorMatrix();
					matrix.Matrix33 = (float)opacity;

					attributes.SetColorMatrix(
						matrix,
						ColorMatrixFlag.Default,
						ColorAdjustType.Bitmap
					);

					float maxWidth = canvasWidth * (float)scale;
					float maxHeight = canvasHeight * (float)scale;

					float ratio = Math.Min(
						maxWidth / watermark.Width,
						maxHeight / watermark.Height
					);

					if (ratio <= 0)
						return;

					float drawWidth = watermark.Width * ratio;
					float drawHeight = watermark.Height * ratio;
					float x = (canvasWidth - drawWidth) / 2f;
					float y = (canvasHeight - drawHeight) / 2f;

					Rectangle destRect = Rectangle.Round(new RectangleF(x, y, drawWidth, drawHeight));

					g.DrawImage(
						watermark,
						destRect,
						0,
						0,
						watermark.Width,
						watermark.Height,
						GraphicsUnit.Pixel,
						attributes
					);
				}
			}
			catch
			{
				// Ignore watermark errors so signing still succeeds.
			}
		}

		/// <summary>
		/// Every size is a fraction of the canvas height, so the layout scales with it; at 600 px
		/// the padding is 33 px. The running y moves down through label, signer, divider, date,
		/// reason, location and an optional certificate footer. Resource strings fall back to
		/// English literals when missing.
		/// </summary>
		private static void DrawSignatureText(
			Graphics g,
			int canvasWidth,
			int canvasHeight,
			string signerName,
			string certificateSubject,
			string reason,
			string location,
			DateTimeOffset signingTime)
		{
			float padding = canvasHeight * 0.055f;
			float maxTextWidth = canvasWidth - padding * 2;
			float y = padding;

			Color foreground = Color.FromArgb(235, 20, 20, 20);
			Color muted = Color.FromArgb(220, 55, 55, 55);
			Color verySmallMuted = Color.FromArgb(205, 80, 80, 80);
			ResourceManager rm = new ResourceManager(typeof(application));

			string signerLine = !String.IsNullOrWhiteSpace(signerName) ? signerName.Trim() : rm.GetString("UnknownSigner") ?? "Unknown signer";

			using (Font labelFont = new Font(FontFamily.GenericSansSerif, canvasHeight * 0.030f, FontStyle.Regular, GraphicsUnit.Pixel))
			using (Font signerFont = CreateFittedFont(
				g,
				signerLine,
				maxTextWidth,
				canvasHeight * 0.070f,
				canvasHeight * 0.045f,
				FontStyle.Bold
			))
			using (Font dateFont = new Font(FontFamily.GenericSansSerif, canvasHeight * 0.050f, FontStyle.Bold, GraphicsUnit.Pixel))
			using (Font detailFont = new Font(FontFamily.GenericSansSerif, canvasHeight * 0.035f, FontStyle.Regular, GraphicsUnit.Pixel))
			using (Font smallFont = new Font(FontFamily.GenericSansSerif, canvasHeight * 0.027f, FontStyle.Regular, GraphicsUnit.Pixel))
			using (Brush foregroundBrush = new SolidBrush(foreground))
			using (Brush mutedBrush = new SolidBrush(muted))
			using (Brush verySmallBrush = new SolidBrush(verySmallMuted))
			using (Pen dividerPen = new Pen(Color.FromArgb(120, 100, 100, 100), Math.Max(1f, canvasHeight / 400f)))
			{
				g.DrawString(rm.GetString("DigitallySignedBy") ?? "Digitally signed by", labelFont, verySmallBrush, padding, y);
				y += canvasHeight * 0.050f;

				g.DrawString(signerLine, signerFont, foregroundBrush, padding, y);
				y += signerFont.GetHeight(g) + canvasHeight * 0.018f;

				g.DrawLine(dividerPen, padding, y, canvasWidth - padding, y);
				y += canvasHeight * 0.027f;

				// The invariant culture and explicit format give the same digits and UTC offset on
				// every machine.
				string dateLine = (rm.GetString("DateLabel") ?? "Date: ") + signingTime.ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture);
				g.DrawString(
					dateLine,
					dateFont,
					foregroundBrush,
					padding,
					y
				);
				y += dateFont.GetHeight(g) + canvasHeight * 0.014f;

				if (!String.IsNullOrWhiteSpace(reason))
				{
					y = DrawWrappedLine(g, rm.GetString("ReasonLabel") ?? "Reason: ", reason.Trim(), detailFont, mutedBrush, padding, y, maxTextWidth, canvasHeight * 0.090f);
				}

				if (!String.IsNullOrWhiteSpace(location))
				{
					y = DrawWrappedLine(g, rm.GetString("LocationLabel") ?? "Location: ", location.Trim(), detailFont, mutedBrush, padding, y, maxTextWidth, canvasHeight * 0.090f);
				}

				if (!String.IsNullOrWhiteSpace(certificateSubject))
				{
					// The footer starts at 73% of the height (438 px at 600) or just below the
					// text above, whichever is lower. It is skipped when less than one small-font
					// line of space remains, and longer subjects are cut with an ellipsis.
					float certificateFooterY = Math.Max(y + canvasHeight * 0.006f, canvasHeight * 0.73f);
					float certificateHeight = canvasHeight - padding - certificateFooterY;
					if (certificateHeight > smallFont.GetHeight(g))
					{
						RectangleF certificateLayoutRect = new RectangleF(
							padding,
							certificateFooterY,
							maxTextWidth,
							certificateHeight
						);
						using (StringFormat format = new StringFormat())
						{
							format.Trimming = StringTrimming.EllipsisCharacter;
							format.FormatFlags = StringFormatFlags.LineLimit;
							g.DrawString(
								(rm.GetString("CertificateLabel") ?? "Certificate: ") + certificateSubject.Trim(),
								smallFont,
								verySmallBrush,
								certificateLayoutRect,
								format
							);
						}
					}
				}
			}
		}

		/// <summary>
		/// Draws label and value in a box at most maxHeight tall, showing only whole lines and
		/// ending with an ellipsis if cut. The returned y always reserves the smaller of maxHeight
		/// and about two lines, whether the text used one line or two.
		/// </summary>
		private static float DrawWrappedLine(
			Graphics g,
			string label,
			string value,
			Font font,
			Brush brush,
			float x,
			float y,
			float width,
			float maxHeight)
		{
			RectangleF rect = new RectangleF(x, y, width, maxHeight);

			using (StringFormat format = new StringFormat())
			{
				format.Trimming = StringTrimming.EllipsisCharacter;
				format.FormatFlags = StringFormatFlags.LineLimit;
				g.DrawString(label + value, font, brush, rect, format);
			}

			return y + Math.Min(maxHeight, font.GetHeight(g) * 2.1f);
		}

		/// <summary>
		/// Tries sizes from preferredSize down in 2-pixel steps and returns the first font whose
		/// measured width fits. If none fits, it returns minimumSize even though the text may still
		/// overflow. Example: 42 then 40 … 28 are tried, then 27. The caller owns and disposes the
		/// returned font.
		/// </summary>
		private static Font CreateFittedFont(
			Graphics g,
			string text,
			float maxWidth,
			float preferredSize,
			float minimumSize,
			FontStyle style)
		{
			float size = preferredSize;

			while (size > minimumSize)
			{
				Font candidate = new Font(FontFamily.GenericSansSerif, size, style, GraphicsUnit.Pixel);

				if (g.MeasureString(text, candidate).Width <= maxWidth)
					return candidate;

				candidate.Dispose();
				size -= 2;
			}

			return new Font(FontFamily.GenericSansSerif, minimumSize, style, GraphicsUnit.Pixel);
		}

		/// <summary>
		/// Saves the PDF document to Memory
		/// </summary>
		private static MemoryStream SaveToMemory(PdfDocument document)
		{
			using (MemoryStream output = new MemoryStream())
			{
				document.Save(output, SaveOptions.Pdf);

				return new MemoryStream(output.ToArray(), false);
			}
		}
	}
	

	/// <summary>
	/// Zero-based page index plus the rectangle passed to AddSignature; every member is a value
	/// type, so Clone yields a fully independent copy.
	/// </summary>
	public sealed class SignaturePosition
	{
		public int PageIndex { get; set; }

		public double X { get; set; }

		public double Y { get; set; }

		public double Width { get; set; }

		public double Height { get; set; }

		public SignaturePosition Clone()
		{
			return new SignaturePosition
			{
				PageIndex = PageIndex,
				X = X,
				Y = Y,
				Width = Width,
				Height = Height
			};
		}
	}

	/// <summary>
	/// Recursive-descent evaluator for +, -, *, /, unary signs, parentheses, decimal numbers and
	/// named macros. * and / bind tighter than + and -, and the loops evaluate left to right, so
	/// "10 - 2 - 3" is 5. Parse state lives in fields and is reset by each Evaluate call, so one
	/// instance must not evaluate two expressions at the same time.
	/// </summary>
	public sealed class SignatureExpressionEvaluator
	{
		private string expression;
		private int position;
		private IDictionary<string, double> variables;

		/// <summary>
		/// Rejects blank input, leftover characters after a complete expression (e.g. "5 5") and
		/// results that are NaN or infinite, such as an overflow from 1e308 * 10.
		/// </summary>
		public double Evaluate(string input, IDictionary<string, double> values)
		{
			if (String.IsNullOrWhiteSpace(input))
				throw new ArgumentException("The expression cannot be empty.");
			expression = input;
			position = 0;
			variables = values ?? new Dictionary<string, double>();
			double result = ParseExpression();
			SkipWhiteSpace();
			if (position != expression.Length)
				throw new FormatException("Unexpected token at position " + position + ".");
			if (double.IsNaN(result) || double.IsInfinity(result))
				throw new ArithmeticException("The expression produced an invalid numeric value.");
			return result;
		}

		private double ParseExpression()
		{
			double result = ParseTerm();
			while (true)
			{
				SkipWhiteSpace();
				if (Match('+')) result += ParseTerm();
				else if (Match('-')) result -= ParseTerm();
				else return result;
			}
		}

		private double ParseTerm()
		{
			double result = ParseFactor();
			while (true)
			{
				SkipWhiteSpace();
				if (Match('*')) result *= ParseFactor();
				else if (Match('/'))
				{
					double divisor = ParseFactor();
					// double.Epsilon is the smallest positive double, so only a divisor of exactly
					// zero is rejected.
					if (Math.Abs(divisor) < double.Epsilon)
						throw new DivideByZeroException("Division by zero in signature expression.");
					result /= divisor;
				}
				else return result;
			}
		}

		private double ParseFactor()
		{
			SkipWhiteSpace();
			// Unary signs recurse, so "--5" is 5 and "-(2+3)" is -5.
			if (Match('+')) return ParseFactor();
			if (Match('-')) return -ParseFactor();
			if (Match('('))
			{
				double value = ParseExpression();
				SkipWhiteSpace();
				if (!Match(')'))
					throw new FormatException("Missing closing parenthesis.");
				return value;
			}
			if (position < expression.Length &&
				(char.IsDigit(expression[position]) || expression[position] == '.'))
				return ParseNumber();
			return ParseVariable();
		}

		/// <summary>
		/// Commas are read as decimal points, so "1,5" is 1.5. A string like "1.2.3" fails TryParse
		/// with "Invalid number". Exponents are not consumed, so "1e3" stops after 1 and Evaluate
		/// then reports an unexpected token.
		/// </summary>
		private double ParseNumber()
		{
			int start = position;
			while (position < expression.Length &&
				(char.IsDigit(expression[position]) || expression[position] == '.' || expression[position] == ','))
				position++;
			string value = expression.Substring(start, position - start).Replace(',', '.');
			double number;
			if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
				throw new FormatException("Invalid number: " + value);
			return number;
		}

		/// <summary>
		/// Names are letters, digits and underscores, upper-cased before lookup, so "page_width"
		/// matches PAGE_WIDTH even in a case-sensitive dictionary. An empty name, as in "5 + )", is
		/// an unexpected token.
		/// </summary>
		private double ParseVariable()
		{
			int start = position;
			while (position < expression.Length &&
				(char.IsLetterOrDigit(expression[position]) || expression[position] == '_'))
				position++;
			if (start == position)
				throw new FormatException("Unexpected token at position " + position + ".");
			string name = expression.Substring(start, position - start).ToUpperInvariant();
			double value;
			if (!variables.TryGetValue(name, out value))
				throw new FormatException("Unknown signature macro: " + name + ".");
			return value;
		}

		/// <summary>
		/// Consumes the character only on a match; otherwise the position is left for the next
		/// alternative.
		/// </summary>
		private bool Match(char character)
		{
			if (position < expression.Length && expression[position] == character)
			{
				position++;
				return true;
			}
			return false;
		}

		private void SkipWhiteSpace()
		{
			while (position < expression.Length && char.IsWhiteSpace(expression[position]))
				position++;
		}
	}
}
