using BribeDor.Public.EvtStruct;
using SymeTo.APW;
using iText.Kernel.Geom;
using iText.Kernel.Pdf;
using LiteDB;
using Microsoft.CSharp.RuntimeBinder;
using MyScript.Certificate;
using MyScript.IInk;
using MyScript.IInk.Graphics;
using MyScript.IInk.Text;
using MyScript.IInk.UIReferenceImplementation;
using Newtonsoft.Json;
using System;
using System.ComponentModel;
using System.ComponentModel.Design.Serialization;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Policy;
using System.Windows.Forms;
using System.Xml.Schema;
using Panel = System.Windows.Forms.Panel;

namespace SymeTo
{
	/// <summary>
	/// Confirm-or-cancel popup with read-only text. It reports the choice through PopWindowCallback
	/// when it closes.
	/// </summary>
	public class EditAPWPopForm : Form
	{
		private PopWindowCallback mCallback;

		public interface PopWindowCallback
		{
			/// <summary>
			/// b is true only after the confirm button. Cancel, the close box or any other close
			/// gives false.
			/// </summary>
			void PopWindowCallbackOnClose(bool b);
		}

		private Button button1;
		private Button button2;
		private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// Stays false unless button1 is clicked, so every other close reports cancel.
		/// </summary>
		private bool bConfirm = false;
		private TextBox txtReportContents;
		private string reportTitle = "";

		/// <summary>
		/// Default constructor is only for designer view.
		/// </summary>
		public EditAPWPopForm()
		{
			InitializeComponent();
			if (!DesignMode)
			{
				throw new InvalidOperationException("Default constructor is for designer use only. Use static methods instead.");
			}
		}

		/// <summary>
		/// Construct a new report viewer form with the specified report text.
		/// </summary>
		/// <param name="reportText">Report text.</param>
		private EditAPWPopForm(string reportText, PopWindowCallback mCallback)
		{
			InitializeComponent();
			txtReportContents.Text = reportText;
			this.mCallback = mCallback;
		}

		/// <summary>
		/// Text is set again here because InitializeComponent read the field while it was still
		/// empty.
		/// </summary>
		private EditAPWPopForm(string reportText, string reportTitle, PopWindowCallback mCallback)
		{
			InitializeComponent();
			txtReportContents.Text = reportText;
			this.mCallback = mCallback;
			this.Text = reportTitle;
		}

		/// <summary>
		/// Show a form with the specified report text modelessly.
		/// </summary>
		/// <param name="reportText">Report text to show in the form.</param>
		public static void Show(string reportText, string reportTitle, PopWindowCallback mCallback)
		{
			// Modeless: returns at once, and the answer arrives later through the callback.
			var form = new EditAPWPopForm(reportText, reportTitle, mCallback);
			form.Show();
		}

		/// <summary>
		/// Show a form with the specified report text modelessly.
		/// </summary>
		/// <param name="reportText">Report text to show in the form.</param>
		/// <param name="owner">parent form.</param>
		public static void Show(string reportText, string reportTitle, Form owner, PopWindowCallback mCallback)
		{
			var form = new EditAPWPopForm(reportText, reportTitle, mCallback);
			form.Show(owner);

		}

		/// <summary>
		/// Show a form with the specified report text modally.
		/// </summary>
		/// <param name="reportText">Report text to show in the form.</param>
		/// <param name="owner">parent form.</param>
		public static void ShowDialog(string reportText, string reportTitle, Form owner, PopWindowCallback mCallback)
		{
			// Modal: blocks until the form closes, so the callback has already run on return.
			var form = new EditAPWPopForm(reportText, reportTitle, mCallback);
			form.ShowDialog(owner);
			form.Dispose();

		}

		/// <summary>
		/// Show a form with the specified report text modelessly.
		/// </summary>
		/// <param name="reportText">Report text to show in the form.</param>
		public static void Show(string reportText, PopWindowCallback mCallback)
		{
			var form = new EditAPWPopForm(reportText, mCallback);
			form.Show();
		}

		/// <summary>
		/// Show a form with the specified report text modelessly.
		/// </summary>
		/// <param name="reportText">Report text to show in the form.</param>
		/// <param name="owner">parent form.</param>
		public static void Show(string reportText, Form owner, PopWindowCallback mCallback)
		{
			var form = new EditAPWPopForm(reportText, mCallback);
			form.Show(owner);


		}

		/// <summary>
		/// Clean up any resouce being used.
		/// </summary>
		/// <param name="disposing">Flag if managed resource should be disposed.</param>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code

		/// <summary>
		/// This method is required for Windows Forms designer support.
		/// Do not change the method contents inside the source code editor. The Forms designer might
		/// not be able to load this method if it was changed manually.
		/// </summary>
		private void InitializeComponent()
		{
			this.txtReportContents = new System.Windows.Forms.TextBox();
			this.button1 = new Button();
			this.button2 = new Button();
			this.SuspendLayout();
			// 
			// txtReportContents
			// 
			this.txtReportContents.Anchor = System.Windows.Forms.AnchorStyles.Top |
			System.Windows.Forms.AnchorStyles.Bottom | 
			System.Windows.Forms.AnchorStyles.Left | 
			System.Windows.Forms.AnchorStyles.Right;
			this.txtReportContents.Location = new System.Drawing.Point(13, 12);
			this.txtReportContents.Multiline = true;
			this.txtReportContents.Name = "txtReportContents";
			this.txtReportContents.ReadOnly = true;
			this.txtReportContents.ScrollBars = System.Windows.Forms.ScrollBars.Both;
			this.txtReportContents.Size = new System.Drawing.Size(383, 490);
			this.txtReportContents.TabIndex = 0;
			// 
			// button1
			// 
			button1.Location = new System.Drawing.Point(79, 516);
			button1.Name = "button1";
			button1.Size = new System.Drawing.Size(75, 23);
			button1.TabIndex = 1;
			button1.Text = "確認";
			button1.UseVisualStyleBackColor= true;
			button1.Click += new EventHandler(button1_Click);

			button2.Location = new System.Drawing.Point(174, 516);
			button2.Name = "button2";
			button2.Size = new System.Drawing.Size(75, 23);
			button2.TabIndex = 2;
			button2.Text = "取消";
			button2.UseVisualStyleBackColor = true;
			button2.Click += new EventHandler(button2_Click);
			// 
			// SimpleReportViewer
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(408, 551);
			this.Controls.Add(button2);
			this.Controls.Add(button1);
			this.Controls.Add(this.txtReportContents);
			this.Name = "SimpleReportViewer";
			this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Show;
			this.Text = reportTitle;
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(SimpleReportViewer_FormClosing);
			this.ResumeLayout(false);
			this.PerformLayout();

		}

		/// <summary>
		/// The flag is set before Close so FormClosing reports true.
		/// </summary>
		private void button1_Click(object sender, EventArgs e)
		{
			bConfirm = true;
			Close();
		}

		private void button2_Click(object sender, EventArgs e)
		{
			Close();
		}

		/// <summary>
		/// Runs on every close, including the title bar. mCallback must be non-null.
		/// </summary>
		private void SimpleReportViewer_FormClosing(object sender, FormClosingEventArgs e)
		{
			mCallback.PopWindowCallbackOnClose(bConfirm);
		}

		#endregion
	}
}
