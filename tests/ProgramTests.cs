/*
 * xUnit tests that start the built createqr program as a separate dotnet process on PDFs generated
 * in a temporary directory, then decode page 1's content stream and search for the expected cm
 * matrix text. xUnit makes a new instance for every test, so each test gets its own directory and
 * data file, and Dispose removes them. Tests build input with pdf, launch with run and inspect
 * with page.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Xunit;

namespace createqr.Tests {

	public class ProgramTests : IDisposable {

		/// <summary>
		/// The expected text must match character for character, including the two-decimal
		/// formatting.
		/// </summary>
		const string atDefault = "56.69 0 0 56.69 255.11 722.95 cm";

		string dir = Directory.CreateTempSubdirectory().FullName;
		string data, outp;

		public ProgramTests() {
			data = Path.Combine(dir, "data.txt");
			outp = Path.Combine(dir, "out.pdf");
			File.WriteAllText(data, "createqr test");
		}

		public void Dispose() {
			Directory.Delete(dir, true);
		}

		// a blank A4 page, with the text field ag_qrcode and an owner password if given
		string pdf(string field = null, string owner = null) {
			string path = Path.Combine(dir, "in.pdf");
			var doc = new Document(PageSize.A4);
			var writer = PdfWriter.GetInstance(doc, new FileStream(path, FileMode.Create));
			if (owner != null) {
				// Only an owner password is set, so PdfReader can later open the file without one.
				writer.SetEncryption(null, Encoding.ASCII.GetBytes(owner),
					PdfWriter.AllowPrinting, PdfWriter.STRENGTH128BITS);
			}
			doc.Open();
			// Marking the page non-empty lets Close write a blank page instead of failing for lack
			// of pages.
			writer.PageEmpty = false;
			if (field != null) {
				// The field's text carries the comma-separated values that the
				// FormFieldSetsPlaceAndSize test expects to set place and size.
				var tf = new TextField(writer, new Rectangle(100, 100, 300, 120), "ag_qrcode");
				tf.Text = field;
				writer.AddAnnotation(tf.GetTextField());
			}
			doc.Close();
			return path;
		}

		// runs the built program as the README starts it
		(int code, string output) run(params string[] args) {
			// The collection expression puts the dll path before the test's arguments.
			var psi = new ProcessStartInfo("dotnet",
				[Path.Combine(AppContext.BaseDirectory, "createqr.dll"), .. args]);
			psi.RedirectStandardOutput = true;
			Process proc = Process.Start(psi);
			// Reading stdout to the end before WaitForExit keeps a full pipe from blocking the
			// child.
			string output = proc.StandardOutput.ReadToEnd();
			proc.WaitForExit();
			return (proc.ExitCode, output);
		}

		static string page(string path) {
			// ASCII decoding keeps content operators as plain text for Contains.
			return Encoding.ASCII.GetString(new PdfReader(path).GetPageContent(1));
		}

		[Fact]
		public void StampsOutpdfAtDefaultPlaceAndLeavesInput() {
			string inp = pdf();
			byte[] before = File.ReadAllBytes(inp);
			run("-data", data, "-pdf", inp, "-outpdf", outp);
			Assert.Contains(atDefault, page(outp));
			Assert.Equal(before, File.ReadAllBytes(inp));
		}

		[Fact]
		public void WithoutOutpdfReplacesInput() {
			string inp = pdf();
			run("-data", data, "-pdf", inp);
			Assert.Contains(atDefault, page(inp));
		}

		[Fact]
		public void DataPathWithSpaceAndAmpersandIsEncoded() {
			string named = Path.Combine(dir, "Q&A notes.txt");
			File.Move(data, named);
			run("-data", named, "-pdf", pdf(), "-outpdf", outp);
			Assert.Contains(atDefault, page(outp));
		}

		[Fact]
		public void FormFieldSetsPlaceAndSize() {
			run("-data", data, "-pdf", pdf("10,30,40,40"), "-outpdf", outp);
			Assert.Contains("113.38 0 0 113.38 28.35 643.58 cm", page(outp));
		}

		[Fact]
		public void MissingDataExitsWithOne() {
			var (code, output) = run("-pdf", pdf());
			Assert.Equal(1, code);
			Assert.Contains("pdf oder data ist leer, breche ab", output);
		}

		[Fact]
		public void StampsInputLockedWithOwnerPassword() {
			run("-data", data, "-pdf", pdf(owner: "PDF_OWNER_PASSWORD"), "-outpdf", outp);
			Assert.Contains(atDefault, page(outp));
		}

		[Fact]
		public void MalformedFormFieldStampsNothing() {
			// A field with only two values must fail with exit code 1, leave the input unchanged
			// and create no output file.
			string inp = pdf("1,2");
			byte[] before = File.ReadAllBytes(inp);
			var (code, output) = run("-data", data, "-pdf", inp, "-outpdf", outp);
			Assert.Equal(1, code);
			Assert.Contains("IndexOutOfRangeException", output);
			Assert.False(File.Exists(outp));
			Assert.Equal(before, File.ReadAllBytes(inp));
		}
	}
}
