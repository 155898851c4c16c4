/*
 * Holds one shared MyScript engine and grades a handwritten page with it. init must succeed first:
 * it creates and configures the engine, or leaves it null if creation throws. RecogPage walks
 * shapes and actions together by index and gives each pen stroke to the first rectangle it
 * overlaps. It then checks each box by ink presence or by recognised text against its answer, and
 * sums the scores of passing boxes.
 */
using SymeTo.APW;
using MyScript.IInk;
using MyScript.IInk.Text;
using MyScript.IInk.UIReferenceImplementation;
using MyScript.Certificate;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

namespace SymeTo
{
	class GlobalVar
	{
		public static string dbName = "serverdb.db";

		/// <summary>
		/// Null until init succeeds; RecogPage uses it unchecked, so init must run first.
		/// </summary>
		public static MyScript.IInk.Engine _engine { get; set; }

		public static void init()
		{
			// Later calls do nothing once the engine exists; if Create throws, _engine stays null
			// and the next call retries.
			if (_engine == null)
			{
				try
				{
					_engine = Engine.Create(MyCertificate.Bytes);
				}
				catch (Exception)
				{
					return;
				}

				_engine.Configuration.SetStringArray("configuration-manager.search-path", new string[] { "Myscript/conf" });
				string tempPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MyScript", "tmp");
				_engine.Configuration.SetString("content-package.temp-folder", tempPath);
				_engine.Configuration.SetString("lang", "zh_CN");
				_engine.Configuration.SetBoolean("text.guides.enable", false);
			}
		}

		/// <summary>
		/// When true, RecogPage logs every pointer event it sends to a timestamp-named file under
		/// recoglog.
		/// </summary>
		static bool LOGFILE = true;

		/// <summary>
		/// Returns one result per shape, in index order. Box and stroke rectangles are both scaled
		/// into a graphW by graphH space for overlap tests; totalScore is set to the page's sum.
		/// </summary>
		public static List<APWRecogResult> RecogPage(Form1.PenPrensenter targetPenPrensenter, FPage mFPage, int graphW, int graphH)
		{
			TextWriter writer = null;

			if (LOGFILE) {
				string mPath = "recoglog";
				DirectoryInfo mDir = new DirectoryInfo(mPath);
				if (mDir.Exists == false) {
					Directory.CreateDirectory(mPath);
				}
				writer = new StreamWriter(Path.Combine(mPath, String.Format("{0}_recog.txt", Util.getCurrentTS())));
			}


			ContentPackage package = null;
			ContentPart part = null;
			Editor editor = null;
			Renderer renderer = null;

			float DEFAULT_WIDTH = 600;
			float DEFAULT_HEIGHT = 600;

			if (renderer == null)
			{
				renderer = _engine.CreateRenderer(DEFAULT_WIDTH, DEFAULT_HEIGHT, null);
			}

			if (editor == null)
			{
				editor = _engine.CreateEditor(renderer);
			}

			editor.SetFontMetricsProvider(new FontMetricsProvider(DEFAULT_WIDTH, DEFAULT_HEIGHT));

			APWImage img = mFPage.mAPWPageInfo.images[0];
			// em and dem are the image size in paper units; e.g. 2480 px wide at 300 DPI with a
			// PAPER_DPI of 100 gives (int)(8.267 × 100) = 826.
			int em = (int)((float)img.imgWPx / img.imgDPI * APWPageInfo.PAPER_DPI);
			int dem = (int)((float)img.imgHPx / img.imgDPI * APWPageInfo.PAPER_DPI);

			// Image pixels per paper unit: 2480 / 826 ≈ 3.0 in that example.
			float r = (float)img.imgWPx / em;


			editor.SetViewSize(em, dem);


			string lStrPath = "text.iink" + targetPenPrensenter.mac;

			if (editor.Part != null)
			{
				editor.Part = null;
				if (part != null) part.Dispose();
			}
			if (package != null)
			{
				package.Dispose();
				package = null;
			}

			// If CreatePackage throws, the same path is opened instead; a failure there propagates
			// to the caller.
			try
			{
				package = _engine.CreatePackage(lStrPath);
			}
			catch (Exception)
			{
				package = _engine.OpenPackage(lStrPath);
			}

			string result = null;

			List<APWRecogResult> recogList = new List<APWRecogResult>();

			// Ids of strokes already claimed by a box; a stroke overlapping several boxes counts
			// only for the first by index.
			HashSet<int> actionInPath = new HashSet<int>();

			// Weight per action group, pre-seeded with group 0 at 0, so Add throws if a
			// ScoreWeight action reuses 0 or two share a number.
			Dictionary<uint, uint> groupIdToScore = new Dictionary<uint, uint>();
			groupIdToScore.Add(0, 0);

			for (int i = 0; i < mFPage.mAPWPageInfo.shapes.Count; i++) {
				if (mFPage.mAPWPageInfo.actions[i].actionType == (ushort)APWFile.APWActionType.APWActionTypeScoreWeight) {
					groupIdToScore.Add((uint)mFPage.mAPWPageInfo.actions[i].actionGroupNum, (uint)mFPage.mAPWPageInfo.actions[i].actionScore);
				}
			}

			uint pageScoreSum = 0;

			for (int i = 0; i < mFPage.mAPWPageInfo.shapes.Count; i++)
			{

				// Drops the previous box's ink and text so each box is recognised alone.
				editor.Clear();
				result = null;

				APWShape shape = mFPage.mAPWPageInfo.shapes[i];
				APWAction action = mFPage.mAPWPageInfo.actions[i];

				RectangleF mRet = new RectangleF();
				if (shape.shapeType == (ushort)APWPageInfo.APWShapeType.APWShapeTypeRect) {
					Point lP1 = shape.points[0];
					Point lP2 = shape.points[1];
					// First step: image pixels to paper units by dividing by r, e.g. corner (300,
					// 600) with r = 3 becomes (100, 200).
					mRet = new RectangleF(lP1.x / r, lP1.y / r, (lP2.x - lP1.x) / r, (lP2.y - lP1.y) / r);
					// Second step: paper units to graph space; with em = 826 and graphW = 1000, x
					// = 100 / 826 × 1000 ≈ 121.
					mRet = new RectangleF(mRet.X / em * graphW, mRet.Y / dem * graphH, mRet.Width / em * graphW, mRet.Height / dem * graphH);
					using (SolidBrush mBrush = new SolidBrush(Color.Black)) using (Pen mPen = new Pen(mBrush)) { }
				}

				List<Stroke> lStrokes = new List<Stroke>();
				if (targetPenPrensenter.pageStrokes.ContainsKey(mFPage.pagenum))
				{
					foreach (Stroke s in targetPenPrensenter.pageStrokes[mFPage.pagenum])
					{
						if (actionInPath.Contains(s.id))
						{
							continue;
						}

						// Bounds span the stroke's start and end coordinates, then scale from the
						// pen's paper size to graph space.
						RectangleF mSRet = new RectangleF(s.xStart, s.yStart, s.xEnd - s.xStart, s.yEnd - s.yStart);

						mSRet = new RectangleF(mSRet.X / targetPenPrensenter.defaultAFPaperSize.width * graphW, mSRet.Y / targetPenPrensenter.defaultAFPaperSize.height * graphH,
							mSRet.Width / targetPenPrensenter.defaultAFPaperSize.width * graphW, mSRet.Height / targetPenPrensenter.defaultAFPaperSize.height * graphH);

						// Claiming happens for every box type, so ink in a Blank or Path box is
						// also withheld from later boxes.
						if (mRet.IsEmpty == false && mRet.IntersectsWith(mSRet)) {
							lStrokes.Add(s);
							actionInPath.Add(s.id);
						}
					}
				}

				APWRecogResult recogObj = new APWRecogResult();
				recogObj.actionType = (APWFile.APWActionType)action.actionType;
				recogObj.bPass = false;

				// Blank passes only with no ink, Path or the literal answer =$?$ pass with at
				// least one stroke, and all other boxes are recognised.
				if (action.actionTextProperty == APWPageInfo.APWActionTextProperty.APWActionTextPropertyBlank) {
					if (lStrokes.Count == 0) {
						recogObj.bPass = true;
					}
				} else if (action.actionTextProperty == APWPageInfo.APWActionTextProperty.APWActionTextPropertyPath ||
					action.actionTextContent.Equals("=$?$")) {
					if (lStrokes.Count > 0) {
						recogObj.bPass = true;
					}
				} else {
					if (lStrokes.Count == 0) {
						recogList.Add(recogObj);
						continue;
					}

					if (editor.Part != null)
					{
						editor.Part = null;
						if (part != null) part.Dispose();
					}
					//create a new part depending on the selected part type
					if (action.actionTextProperty == APWPageInfo.APWActionTextProperty.APWActionTextPropertyNumber)
					{
						// Chosen before the part is attached: number for Number boxes, enword for
						// English, text otherwise.
						editor.Configuration.SetString("text.configuration.name", "number");
					}
					else if (action.actionTextProperty == APWPageInfo.APWActionTextProperty.APWActionTextPropertyEnglish)
					{
						editor.Configuration.SetString("text.configuration.name", "enword");
					}
					else
					{
						editor.Configuration.SetString("text.configuration.name", "text");
					}

					part = package.CreatePart("Text");
					editor.Part = part;

					for (int j = 0; j < lStrokes.Count; j++) {
						Stroke stroke = lStrokes[j];
						PointerEvent[] mevt = new PointerEvent[stroke.dots.Count];
						for (int k = 0; k < stroke.dots.Count; k++) {
							DemoDot mDot = stroke.dots[k];
							PointF mP = Stroke.BLEPoint2Point(targetPenPrensenter.defaultAFPaperSize.width, targetPenPrensenter.defaultAFPaperSize.height, mDot.mAFEDot.X, mDot.mAFEDot.Y,
								editor.ViewWidth, editor.ViewHeight);
							PointerEvent evt = new PointerEvent();
							evt.PointerType = PointerType.PEN;
							evt.PointerId = -1;
							evt.F = 1;
							evt.T = -1;
							evt.X = mP.X;
							evt.Y = mP.Y;

							// First dot is DOWN and last UP; a one-dot stroke yields only a DOWN
							// because k == 0 is tested first.
							if (k == 0) {
								evt.EventType = PointerEventType.DOWN;
							} else if (k == stroke.dots.Count - 1) {
								evt.EventType = PointerEventType.UP;
							} else {
								evt.EventType = PointerEventType.MOVE;
							}

							mevt[k] = evt;
							if (LOGFILE) {
								writer.WriteLine(String.Format("{0} {1} {2}", evt.X, evt.Y, evt.EventType));
							}
						}
						editor.PointerEvents(mevt, false);
					}

					editor.WaitForIdle();
					result = editor.Export_(null, MimeType.TEXT);

					if (action.actionTextProperty == APWPageInfo.APWActionTextProperty.APWActionTextPropertyNumber) {
						result = result.Replace(System.Environment.NewLine, "");
						// Maps look-alike letters to digits and drops spaces, e.g. "l2 O" becomes
						// "120".
						result = result.Replace('z', '2').Replace('Z', '2').Replace('l','1').Replace('I','1').Replace('i','1').
							Replace('o','0').Replace('O', '0').Replace('|', '1').Replace(" ", "");
						// A positive actionTextLen truncates extra characters: "120" with length 2
						// becomes "12"; 0 means no limit.
						if (mFPage.mAPWPageInfo.actions[i].actionTextLen > 0 && result.Length > mFPage.mAPWPageInfo.actions[i].actionTextLen) {
							result = result.Substring(0, (int)mFPage.mAPWPageInfo.actions[i].actionTextLen);
						}

						System.Diagnostics.Debug.WriteLine("result -- : " + result);

					} else if (action.actionTextProperty == APWPageInfo.APWActionTextProperty.APWActionTextPropertyEnglish) {
						result = result.Replace(System.Environment.NewLine, "");
						result = result.Replace('1', 'l').Replace('0', 'O');
						if (mFPage.mAPWPageInfo.actions[i].actionTextLen > 0 && result.Length > mFPage.mAPWPageInfo.actions[i].actionTextLen) {
							result = result.Substring(0, (int)mFPage.mAPWPageInfo.actions[i].actionTextLen);
						}
					}
					// A recognised box passes when its text matches the box's answer.
					recogObj.bPass = result.Equals(action.actionTextContent);
				}

				// Only recognised boxes reach here with text; Blank and Path boxes keep result
				// null, so ans and recogResult stay unset.
				if (result != null && !"".Equals(result) && i < mFPage.mAPWPageInfo.actions.Count) {
					recogObj.ans =  mFPage.mAPWPageInfo.actions[i].actionTextContent;
					recogObj.recogResult = result;
					if (action.actionType == (ushort)APWFile.APWActionType.APWActionTypeScoreWeight && targetPenPrensenter.isTeacher()) {
						int score = 0;
						// Non-numeric text or 0 leaves the group weight unchanged; e.g. a teacher
						// writing 5 sets that group's weight to 5.
						int.TryParse(result, out score);
						if (score != 0) {
							groupIdToScore[(uint)action.actionGroupNum] = (uint)score;
						}
					}
				}

				// Text actions take their group's weight as known at this index, and the lookup
				// throws if the group has no entry; TextOld uses its own actionScore.
				if (recogObj.bPass) {
					if (action.actionType == (ushort)APWFile.APWActionType.APWActionTypeText) {
						recogObj.score = (ushort)groupIdToScore[(uint)action.actionGroupNum];
					} else if (action.actionType == (ushort)APWFile.APWActionType.APWActionTypeTextOld) {
						recogObj.score = (ushort)action.actionScore;
					}
					pageScoreSum += recogObj.score;
				}

				recogList.Add(recogObj);
			}

			// Second pass fills scoreWeight from the final weights, so a teacher's weight
			// recognised after a Text box still shows here.
			for (int i = 0; i < recogList.Count; i++) {
				var action = mFPage.mAPWPageInfo.actions[i];
				if (action.actionType == (ushort)APWFile.APWActionType.APWActionTypeText) {
					recogList[i].scoreWeight = (ushort)groupIdToScore[(uint)action.actionGroupNum];
				} else if (action.actionType == (ushort)APWFile.APWActionType.APWActionTypeTextOld) {
					recogList[i].scoreWeight = (ushort)action.actionScore;
				}
			}

			editor.Part = null;
			if (part != null) part.Dispose();
			editor.Dispose();
			renderer.Dispose();
			if (package != null) {
				package.Dispose();
				package = null;
			}

			// Assigned, not added, so it reflects this page only.
			targetPenPrensenter.totalScore = pageScoreSum;

			if (LOGFILE) {
				writer.Close();
			}
			


			return recogList;
		}
	}
}
