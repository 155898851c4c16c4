/*
 * Shows an empty 800×450 window whose Load handler only writes to the console. It queues
 * PrintNumber on the thread pool and passes a local adding function to send through the two-int
 * delegate.
 */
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
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Schema;
using Panel = System.Windows.Forms.Panel;

namespace SymeTo
{
	public class Form2 : Form
	{
		private delegate int FuncTwoInts(int one, int two);

		private System.ComponentModel.IContainer components = null;

		public Form2()
		{
			InitializeComponent();
		}

		private void PrintNumber()
		{
			Console.WriteLine("1");
		}

		private void Form2_Load(object sender, EventArgs e)
		{
			// Runs on a thread-pool thread, so its "1" may appear before or after send's output.
			Task.Run(() =>
			{
				PrintNumber();
			});
			// Sum converts to FuncTwoInts; send invokes it with 1 and 3 and prints 4.
			send(Sum);
			int Sum(int a, int b)
			{
				return (a + b);
			}
		}

		private void send(FuncTwoInts cb)
		{
			Console.WriteLine(cb(1, 3));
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
			this.SuspendLayout();
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(800, 450);
			this.Name = "Form2";
			this.Text = "Form2";
			this.Load += new System.EventHandler(this.Form2_Load);
			this.ResumeLayout(false);

		}
	}
}
