/*
 * Runs the pen server and turns its events into per-pen drawing and scoring. Port messages and
 * dots from PenCtrl are queued onto the UI thread with BeginInvoke. There a connection success
 * creates the pen's PenPrensenter, and each dot goes to that presenter's onDot. The presenter
 * reloads the answer sheet when the page changes, then grows and draws the current stroke. When a
 * finished stroke is the sheet's answer-end mark, it has GlobalVar recognise the page and calls
 * RecogCompleteAfterAnswerEnd, which stores the page in LiteDB.
 */
using BribeDor;
using BribeDor.Public;
using BribeDor.Public.ActStructure;
using BribeDor.Public.EvtStruct;
using LiteDB;
using SymeTo.APW;
using SymeTo.Examwork;
using SymeTo.LiteDB;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace SymeTo
{
	/// <summary>
	/// The main window: serves the pens, draws each pen's strokes over its answer sheet, and scores
	/// a page when a stroke lands in the sheet's answer-end box.
	/// </summary>
	public class Form1 : Form, AF_IPenEvent, AF_IPortMsg, PenPrensenterCallback
	{
		/// <summary>
		/// One connected pen: its strokes by page, and the sheet of the page it writes on.
		/// </summary>
		public class PenPrensenter
		{
			public string mac;
			public Dictionary<uint, List<Stroke>> pageStrokes = new Dictionary<uint, List<Stroke>>();
			public AFPaperSize defaultAFPaperSize = new AFPaperSize(0, uint.MaxValue, 4961, 7016, 0); // A4 at 600 dpi
			public uint totalScore;
			public uint page;
			public List<APWRecogResult> recogResults = new List<APWRecogResult>();

			private readonly Form1 form;
			private APWFile sheet;
			private Bitmap pageImage;
			private Stroke stroke;
			private int strokeCount;

			public PenPrensenter(Form1 form, string mac)
			{
				this.form = form;
				this.mac = mac;
			}

			public bool isTeacher()
			{
				// MACs match with colons dropped and case ignored, so "0b0000000001" equals
				// "0B:00:00:00:00:01".
				return mac.Replace(":", "").Equals(form.textBoxTeacherMac.Text.Replace(":", ""), StringComparison.CurrentCultureIgnoreCase);
			}

			public void onDot(AFEDot_ dot)
			{
				// The first dot of a pen, or a dot on another page, reloads the sheet and the
				// bitmap before drawing.
				if (pageImage == null || dot.page != page)
				{
					loadPage(dot.page);
				}
				// Once the current stroke reports its end, the next dot opens a new one; ids count
				// up over all pages of this pen.
				if (stroke == null || stroke.isEnd())
				{
					stroke = new Stroke();
					stroke.id = ++strokeCount;
				}
				stroke.addDot(dot, (ulong)Util.getCurrentTS());
				using (Graphics g = Graphics.FromImage(pageImage))
				{
					stroke.draw(g, defaultAFPaperSize.width, defaultAFPaperSize.height, pageImage.Width, pageImage.Height);
				}
				form.pictureBoxPage.Image = pageImage;
				form.pictureBoxPage.Invalidate(stroke.getRectArea(form.pictureBoxPage.Width, form.pictureBoxPage.Height));

				if (stroke.isEnd())
				{
					pageStrokes[page].Add(stroke);
					// Pages without a sheet keep their strokes but are never scored.
					if (sheet != null && sheet.isAnsEndMark(stroke))
					{
						form.willRecog(this);
						// Without an engine the page is still stored, only without fresh
						// recognition.
						if (GlobalVar._engine == null)
						{
							form.log(mac + " page " + page + ": recognition not licensed, not scored");
						}
						else
						{
							// Only the sheet's first page is used, which loadPage has bound to the
							// pen's page.
							recogResults = GlobalVar.RecogPage(this, sheet.APWPageList[0], pageImage.Width, pageImage.Height);
						}
						form.RecogCompleteAfterAnswerEnd(this);
					}
				}
			}

			/// <summary>
			/// The first dot on a page loads that page's sheet, bound to the pen's page number.
			/// </summary>
			private void loadPage(uint newPage)
			{
				page = newPage;
				// Dropping the stroke keeps one begun on the old page from running on over the new
				// one.
				stroke = null;
				// Strokes from an earlier visit to the page are kept and added to.
				if (!pageStrokes.ContainsKey(page))
				{
					pageStrokes[page] = new List<Stroke>();
				}
				// The sheet is looked up by the teacher MAC, exam id and page as currently typed
				// in the form.
				string path = ExamFileUtil.pathAPWAnswer(form.textBoxTeacherMac.Text, form.textBoxExamId.Text, (int)page);
				sheet = path == null ? null : APWFile.Create(path);
				if (sheet == null || sheet.APWPageList.Count == 0)
				{
					sheet = null;
					form.log(mac + " page " + page + ": no answer sheet");
					pageImage = new Bitmap(620, 877);
					using (Graphics g = Graphics.FromImage(pageImage))
					{
						g.Clear(Color.White);
					}
					return;
				}
				sheet.APWPageList[0].pagenum = page;
				form.log(mac + " page " + page + ": " + Path.GetFileName(path));
				// Strokes are drawn on a copy, so the sheet's own thumbnail stays unchanged.
				pageImage = new Bitmap(sheet.thumbnail);
				using (Graphics g = Graphics.FromImage(pageImage))
				using (Pen outline = new Pen(Color.Blue, 2))
				{
					foreach (APWFile.APWDrawRect rect in sheet.listDrawRects)
					{
						// Box rectangles are fractions of the page, so a box 0.1 wide on a
						// 620-pixel bitmap is drawn 62 pixels wide.
						g.DrawRectangle(outline, rect.rectF.X * pageImage.Width, rect.rectF.Y * pageImage.Height,
							rect.rectF.Width * pageImage.Width, rect.rectF.Height * pageImage.Height);
					}
				}
			}
		}

		private System.ComponentModel.IContainer components = null;
		private Label labelTeacherMac;
		private TextBox textBoxTeacherMac;
		private Label labelExamId;
		private TextBox textBoxExamId;
		private PictureBox pictureBoxPage;
		private ListBox listBoxLog;

		/// <summary>
		/// Keyed by the SDK's pen id; read and written only inside BeginInvoke callbacks on the UI
		/// thread.
		/// </summary>
		private Dictionary<string, PenPrensenter> presenters = new Dictionary<string, PenPrensenter>();

		public Form1()
		{
			InitializeComponent();
		}

		private void Form1_Load(object sender, EventArgs e)
		{
			Directory.CreateDirectory("apws");
			GlobalVar.init();
			if (GlobalVar._engine == null)
			{
				log("recognition not licensed: pages are not scored");
			}
			PenCtrl ctrl = PenCtrl.Instance;
			ctrl.AF_SetPenEventListener(this);
			ctrl.AF_SetPortMsgListener(this);
			ctrl.AFAP_Init();
			log("pen server on port 8080");
		}

		private void log(string line)
		{
			Console.WriteLine(line);
			listBoxLog.Items.Add(line);
			// Keeps the newest line in view; log touches the list box, so it must run on the UI
			// thread.
			listBoxLog.TopIndex = listBoxLog.Items.Count - 1;
		}

		public void OnReceivedPortMessage(string id, AFPortMsgType msgType, string jsonString)
		{
			BeginInvoke((Action)(() =>
			{
				if (msgType == AFPortMsgType.PEN_CONNECTION_SUCCESS)
				{
					// A pen that reconnects keeps its presenter, strokes and page; a disconnect
					// removes nothing.
					if (!presenters.ContainsKey(id))
					{
						presenters[id] = new PenPrensenter(this, id);
					}
					log(id + " connected");
				}
				else if (msgType == AFPortMsgType.PEN_DISCONNECTED)
				{
					log(id + " disconnected");
				}
			}));
		}

		public void OnReceivedMessage(string id, AFE_EVENT_TYPE eventType, object eventObj)
		{
			// Only dots are handled; every other pen event is dropped here.
			if (eventType != AFE_EVENT_TYPE.AFE_Dot)
			{
				return;
			}
			AFEDot_ dot = (AFEDot_)eventObj;
			BeginInvoke((Action)(() =>
			{
				// Dots from an id that never sent a connection success are ignored.
				if (presenters.TryGetValue(id, out PenPrensenter presenter))
				{
					presenter.onDot(dot);
				}
			}));
		}

		public void willRecog(PenPrensenter mPenPrensenter)
		{
			log(mPenPrensenter.mac + " page " + mPenPrensenter.page + ": answer end");
		}

		/// <summary>
		/// Logs the page's score and stores the page, its answers and its strokes.
		/// </summary>
		public void RecogCompleteAfterAnswerEnd(PenPrensenter mPenPrensenter)
		{
			uint page = mPenPrensenter.page;
			log(mPenPrensenter.mac + " page " + page + ": score " + mPenPrensenter.totalScore);

			// All strokes so far on this page are saved, each with its pen coordinates, pressures
			// and its last dot's time, so a second answer end on the page stores them again in a
			// new session.
			var strokes = new EntityStrokeCollection(mPenPrensenter.pageStrokes[page].Select(s => new EntityStroke((int)page,
				new EntityPointCollection(s.dots.Select(d => new EntityPoint(d.mAFEDot.X, d.mAFEDot.Y, d.mAFEDot.pr))),
				(long)s.dots.Last().timestamp)));
			var session = new EntityPenSession(mPenPrensenter.mac, (int)page, textBoxExamId.Text, Util.getCurrentTS(), new BsonArray(), strokes);
			session.setAnswers(mPenPrensenter.recogResults.Select(r => r.recogResult ?? "").ToList());
			// The database is opened for each save and closed right after the insert.
			using (var db = new LiteDatabase(GlobalVar.dbName))
			{
				EntityPenSession.getCollection(db).Insert(session);
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.labelTeacherMac = new Label();
			this.textBoxTeacherMac = new TextBox();
			this.labelExamId = new Label();
			this.textBoxExamId = new TextBox();
			this.pictureBoxPage = new PictureBox();
			this.listBoxLog = new ListBox();
			this.SuspendLayout();
			this.labelTeacherMac.Location = new System.Drawing.Point(12, 15);
			this.labelTeacherMac.Size = new System.Drawing.Size(90, 20);
			this.labelTeacherMac.Text = "Teacher pen";
			this.textBoxTeacherMac.Location = new System.Drawing.Point(105, 12);
			this.textBoxTeacherMac.Name = "textBoxTeacherMac";
			this.textBoxTeacherMac.Size = new System.Drawing.Size(160, 20);
			this.labelExamId.Location = new System.Drawing.Point(280, 15);
			this.labelExamId.Size = new System.Drawing.Size(60, 20);
			this.labelExamId.Text = "Exam";
			this.textBoxExamId.Location = new System.Drawing.Point(345, 12);
			this.textBoxExamId.Name = "textBoxExamId";
			this.textBoxExamId.Size = new System.Drawing.Size(120, 20);
			this.pictureBoxPage.BackColor = Color.White;
			this.pictureBoxPage.BorderStyle = BorderStyle.FixedSingle;
			this.pictureBoxPage.Location = new System.Drawing.Point(12, 44);
			this.pictureBoxPage.Name = "pictureBoxPage";
			this.pictureBoxPage.Size = new System.Drawing.Size(434, 614);
			this.pictureBoxPage.SizeMode = PictureBoxSizeMode.StretchImage;
			this.listBoxLog.Location = new System.Drawing.Point(458, 44);
			this.listBoxLog.Name = "listBoxLog";
			this.listBoxLog.Size = new System.Drawing.Size(430, 614);
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
			this.AutoScaleMode = AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(900, 670);
			this.Controls.Add(this.labelTeacherMac);
			this.Controls.Add(this.textBoxTeacherMac);
			this.Controls.Add(this.labelExamId);
			this.Controls.Add(this.textBoxExamId);
			this.Controls.Add(this.pictureBoxPage);
			this.Controls.Add(this.listBoxLog);
			this.Name = "Form1";
			this.Text = "SymeTo";
			this.Load += new EventHandler(this.Form1_Load);
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}
}
