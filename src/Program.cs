using System;
using System.IO;
using System.Text;
using System.Reflection;
using System.Diagnostics;
using iTextSharp.text;
using iTextSharp.text.pdf;

namespace createqr {

	class Program {

		// quote all paths because cmd.exe
		// does not like apostophe
		static string quote(string s) {
			return "\"" + s.Replace("\"", "") + "\"";
		}

		static void Main(string[] args) {
			try {

				string pdfin ="";
				string pdfout = "";
				string data = "";

				// A flag given as the last argument reads past the end and throws; a repeated flag
				// keeps its last value.
				for (int m = 0; m < args.Length; m++) {
					if (args[m].Equals("-data")) {
						data = args[m + 1];
					}
					if (args[m].Equals("-pdf")) {
						pdfin = args[m + 1];
					}
					if (args[m].Equals("-outpdf")) {
						pdfout = args[m + 1];
					}
				}

				if (pdfin.Equals("") || data.Equals("")) {
					Console.WriteLine("pdf oder data ist leer, breche ab");
					Environment.Exit(1);
				}

				// The stamped copy is written next to the input first, so the input is replaced
				// only after stamping succeeded.
				string td = pdfin + "_out.pdf";
				string qrpng = Path.GetTempPath() + Guid.NewGuid() + @"qr.png";

				string exeloc = Path.GetDirectoryName(
					Assembly.GetExecutingAssembly().Location);

				if (File.Exists(td)) {
					File.Delete(td);
				}

				if (File.Exists(qrpng)) {
					File.Delete(qrpng);
				}

				// create qr-code via process
				// prepare argument list for call, the data file goes to stdin
				ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(exeloc, "bin", "qrcode.exe"),
					new[] { "-m", "0", "-o", qrpng });

				// start redirected without shell, do not show console
				psi.RedirectStandardInput = true;
				psi.RedirectStandardOutput = true;
				psi.UseShellExecute = false;
				psi.CreateNoWindow = true;
				Process proc = new Process();
				proc.StartInfo = psi;
				byte[] input = File.ReadAllBytes(data);
				proc.Start();
				proc.StandardInput.BaseStream.Write(input);
				proc.StandardInput.Close();

				// save output in string
				string result = proc.StandardOutput.ReadToEnd();
				// Output is read to the end before waiting, so a full pipe cannot block the child.
				proc.WaitForExit();

				// show in normal console
				Console.Write(result);

				// All three streams must stay open until stamper.Close, which writes the output;
				// they are closed only after it.
				FileStream inp = new FileStream(pdfin, FileMode.Open);
				FileStream qrimgin = new FileStream(qrpng, FileMode.Open);
				FileStream @out = new FileStream(td, FileMode.Create);

				var pdfReader = new PdfReader(inp,
					Encoding.ASCII.GetBytes("PDF_OWNER_PASSWORD"));

				var stamper = new PdfStamper(pdfReader, @out);

				var form = stamper.AcroFields;

				// Default is 9cm from left, 2,2cm from top, 2cm width/height
				int x = 90, // in mm
					y = 22, // to top of pdf in mm
					w = 20, // Image width in mm
					h = 20; // Image height in mm

				// can be set in pdf form field
				if (form.GetField("ag_qrcode") != null) {
					// Fewer than four comma-separated values, or a non-integer, throws and the
					// catch below ends the run without stamping.
					string vals = form.GetField("ag_qrcode").Trim();
					// format: x, y, w, h in mm, example: 90,22,20,20
					// x from left, y to top of pdf in mm
					string[] arrs = vals.Split(',');
					x = int.Parse(arrs[0].Trim());
					y = int.Parse(arrs[1].Trim());
					w = int.Parse(arrs[2].Trim());
					h = int.Parse(arrs[3].Trim());
				}

				// calculate image position
				var cb = stamper.GetOverContent(1);

				iTextSharp.text.Image img = iTextSharp.text.Image.GetInstance(qrimgin);

				// draw at configured location
				img.SetAbsolutePosition(x * 2.8346f,
					pdfReader.GetPageSize(1).Height
					- h * 2.8346f - y * 2.8346f);

				// scale to configured size
				img.ScaleAbsoluteWidth(w * 2.8346f);
				img.ScaleAbsoluteHeight(h * 2.8346f);

				cb.AddImage(img);

				stamper.Close();
				inp.Close();
				qrimgin.Close();
				@out.Close();

				// No ouput pdf given, overwrite input
				if (pdfout.Equals("")) {
					if (File.Exists(td)) {
						File.Delete(pdfin);
						File.Move(td, pdfin);
					}
				// replace
				} else {
					if (File.Exists(td)) {
						if (File.Exists(pdfout)) File.Delete(pdfout);
						File.Move(td, pdfout);
					}
				}

				if (File.Exists(qrpng))	{
					File.Delete(qrpng);
				}

			}
			catch (Exception e)
			{
				// Errors are printed and end the run with exit code 1.
				Console.WriteLine(e);
				Environment.Exit(1);
			}
		}
	}
}
