using System;
using System.Drawing;
using System.Collections.Generic;
using iText.Kernel.Pdf.Canvas;
using iText.Kernel.Geom;

namespace SymeTo
{
    /*
     * Provides helper and utility functions for Stroke / Line
     */
	public class Stroke
	{
		/// <summary>
		/// Holds the dots of one pen stroke. It draws them a piece at a time, starting at
		/// lastDrawIdx, and tracks the stroke's bounding box in dot coordinates so the caller knows
		/// what area to redraw.
		/// </summary>
		public int id;
		public List<DemoDot> dots;
        public int linetype = 1;
        private bool bezierMode = true;         // bezier mode enabled, else line mode

		/// <summary>
		/// Index of the last filled slot in pts; 0 means only pts[0] holds a point so far.
		/// </summary>
		private int ctr;                        // ctr used in bezier mode
		/// <summary>
		/// Sliding window of five screen points; pts[0] is the curve start carried over from the
		/// previous segment.
		/// </summary>
		private List<PointF> pts;               // points used for bezier drawing
        
        /// <summary>
        /// End of the last drawn bezier segment; the tail code reads (0,0) as nothing drawn yet.
        /// </summary>
        private PointF lastedMoved;

        private Graphics graphics;
		
        // for refreshing the drawing area
		
        // lastDrawIdx:  the index from where we start to draw a line
		public int lastDrawIdx;

		public Pen blackPen = new Pen(Color.Black, 1f);
		private SolidBrush mBrush = new SolidBrush(Color.Black);
		
		// xStart/yStart contains the left/top position values in form of dot coordinates
		public int xStart = 9999;
		/// <summary>
		/// 9999 means no minimum yet, so the first dot processed lowers these values.
		/// </summary>
		public int yStart = 9999;
		// xEnd/yEnd contains the right/bottom position values in form of dot coordinates
		public int xEnd;
		public int yEnd;

        /// <summary>
        /// Page size in dot units from the last draw call; getRectArea divides by these, so they
        /// are 0 until a draw has run.
        /// </summary>
        public int pw;
        public int ph;
        
		public Stroke()
		{
			dots = new List<DemoDot>();
			ctr = 0;
			pts = new List<PointF>();
		}

		public void addDot(BribeDor.Public.EvtStruct.AFEDot_ dot, UInt64 timestamp)
		{		    
			DemoDot da = new DemoDot();
			da.mAFEDot = dot;
			da.timestamp = timestamp;
			dots.Add(da);
		}

        /// <summary>
        /// Dot type that marks a pen lift; a stroke whose last dot has this type is finished.
        /// </summary>
        private static int PenActionPenUp = 2;

        public bool isEnd()
        {
            return (dots.Count > 0 && dots[dots.Count - 1].mAFEDot.type == PenActionPenUp);
        }

        /// <summary>
        /// Scales a dot coordinate into a reference area as x * refW / pw. Example: pw 1000, refW
        /// 500, pX 200 gives 100. Values at or beyond pw/ph come back as pw/ph without scaling.
        /// </summary>
        public static PointF BLEPoint2Point(int _pw, int _ph, int pX, int pY, int refW, int refH)
        {
            float pw = _pw;
            float ph = _ph;
            return new PointF(pX >= pw ? pw : pX * (refW / pw),
                pY >= ph ? ph : pY * (refH / ph));
        }

        /// <summary>
        /// Draws only the dots added since the previous call, so repeated calls while the pen moves
        /// extend the stroke without redrawing it.
        /// </summary>
        public void draw(Graphics graphics, int pw, int ph, int w, int h)
		{
            buildBezierPath( graphics, pw, ph, w, h, lastDrawIdx, dots.Count);
		}

        /// <summary>
        /// fromIdx..toIdx are dot indices. Afterwards lastDrawIdx is set to toIdx, so the next call
        /// resumes there.
        /// </summary>
        public void buildBezierPath(Graphics graphics, int pw, int ph, int frameW,int frameH, int fromIdx, int toIdx)
        {
            this.pw = pw; this.ph = ph;
            int from = fromIdx;

            if (dots.Count == 0)
                return;

            // Start one dot earlier so the first new segment joins the previously drawn one.
            if (fromIdx > 0) from = fromIdx-1;

            // create 5 empty points for this bezier calculation
            if (lastDrawIdx==0)
            {
                // The window is reset only on a stroke's first draw; later calls keep it so the
                // curve continues across calls.
                pts = new List<PointF>();
                for (int i = 0; i < 5; i++) pts.Add(new PointF(0f, 0f));			// create 5 empty points
                ctr = 0;				// reset counter to 0
            }

            var start1 = dots[from].mAFEDot;

            if (bezierMode)
            {
                // A finished stroke with fewer than five dots cannot fill the window, so it is
                // drawn as straight segments.
                if (dots.Count < 5 && dots[dots.Count - 1].mAFEDot.type == PenActionPenUp)
                {
                    start1 = dots[0].mAFEDot;
                    for (var i = 0; i < toIdx; i++)
                    {
                        BribeDor.Public.EvtStruct.AFEDot_ dot = dots[i].mAFEDot;
                        var start2 = BLEPoint2Point(pw, ph, start1.X, start1.Y, frameW, frameH);
                        var end = BLEPoint2Point(pw, ph, dot.X, dot.Y, frameW, frameH);
                        graphics.DrawLine(blackPen, start2, end);
                        start1 = dot;
                    }
                } else
                for (var i = fromIdx; i < toIdx; i++)
                {
                    BribeDor.Public.EvtStruct.AFEDot_ dot = dots[i].mAFEDot;

                    PointF end = BLEPoint2Point(pw, ph, dot.X, dot.Y, frameW, frameH);
                    
                    // The first point fills slot 0; each later point advances ctr.
                    if (pts[0].IsEmpty)
                    {
                        pts[0] = end;
                    }
                    else
                    {
                        ctr++;                      // increment counter
                        pts[ctr] = end;				// add new point

                        if (ctr == 4)		        // draw with 5 dot (5th -1 =4)
                        {
                            // calculate new control point		
                            // control Point is the middle of 3rd and 5th point
                            pts[3] = new PointF((pts[2].X + pts[4].X) / 2, (pts[2].Y + pts[4].Y) / 2);

                            // Only 4 points are required (0=start,3=target and middle2 as bezier control points)
                            // 5th point is only used to calculate the new control point
                            graphics.DrawBezier(blackPen, pts[0], pts[1], pts[2], pts[3]);
                            // set lastedMoved, this will be used to finish the line at the end
                            lastedMoved = new PointF(pts[3].X, pts[3].Y);

                            pts[0] = pts[3];			// move Point3 to Point0 to continue with the line
                            pts[1] = pts[4];			// move Point4 to Point1 position
                            // pts[0] and pts[1] now hold the old end and look-ahead point, so the
                            // next segment stays tangent to this one.
                            ctr = 1;					// set ctr =1 and continue reading points into Point2&3;
                        }

                        // any rest points that were not drawable from 4p-bezier control
                        if (i == dots.Count - 1 && dots[i].mAFEDot.type == PenActionPenUp && ctr > 0 && ctr < 4)
                        {
                            // On pen up with one to three leftover points, close the stroke from
                            // lastedMoved so the tail is not lost.
                            if (ctr == 1)       // last point: pts[ctr]
                            {
                                PointF lastp = new PointF(pts[ctr].X, pts[ctr].Y);
                                if (lastedMoved.X == 0f && lastedMoved.Y == 0f)
                                {
                                    lastedMoved = new PointF(lastp.X, lastp.Y);
                                }
                                graphics.DrawLine(blackPen, lastedMoved, lastp);
                                // because this is last movement, option to save lastedMoved point
                                lastedMoved = new PointF(lastp.X, lastp.Y);
                            } else
                            {
                                PointF p1, p2;
                                // With two leftovers both control points are pts[0]; with three
                                // they are pts[1] and pts[2].
                                p1 = p2 = pts[ctr - 2];
                                if (ctr == 3) p2 = pts[ctr - 1];
                                // If no bezier segment was drawn yet, the tail starts at its own
                                // end point.
                                if (lastedMoved.X == 0f && lastedMoved.Y == 0f)
                                {
                                    lastedMoved = new PointF(pts[ctr].X, pts[ctr].Y);
                                }
                                graphics.DrawBezier(blackPen, lastedMoved, p1, p2, pts[ctr]);
                            }
                        }
                    }
                    start1 = dot;
                }
            } else
            {
                for (var i = from; i < toIdx; i++)
                {
                    BribeDor.Public.EvtStruct.AFEDot_ dot = dots[i].mAFEDot;

                    PointF start = BLEPoint2Point(pw, ph, start1.X, start1.Y, frameW, frameH);
                    PointF end = BLEPoint2Point(pw, ph, dot.X, dot.Y, frameW, frameH);
                    
                    graphics.DrawLine(blackPen, start, end);
                    start1 = dot;
                }
            }

            if (dots.Count>0)
			{
				// The bounding box is extended by start1 only, one point per call.
				BribeDor.Public.EvtStruct.AFEDot_ lastDot = start1;
				if (lastDot.X < xStart)
					xStart = lastDot.X;
				if (lastDot.Y < yStart)
					yStart = lastDot.Y;
				if (lastDot.X > xEnd)
					xEnd = lastDot.X;
				if (lastDot.Y > yEnd)
					yEnd = lastDot.Y;
			}

            lastDrawIdx = toIdx;
		}

		/// <summary>
		/// Converts the dot bounding box to a screen rectangle padded by 10 px on each side.
		/// Example: pw 1000, framew 500, xStart 200, xEnd 400 gives x 90 and width 120.
		/// </summary>
		public System.Drawing.Rectangle getRectArea(int framew, int frameh)
		{
			// dot position to screen position:
			// x * (screenheight / PageSize.Height)
			return new System.Drawing.Rectangle((int)((float)this.xStart / pw * framew) - 10,
				(int)((float)this.yStart / ph * frameh) - 10,
                (int)((float)(this.xEnd - this.xStart) / pw * framew)+20,
                (int)((float)(this.yEnd - this.yStart) / ph * frameh)+20);
        }
		#region Drawing Methods
        /// <summary>
        /// Writes the whole stroke into the PDF page path, scaled to the page size; each call
        /// restarts the point window. Segments use four-point windows, with each end point taken as
        /// the midpoint of pts[1] and pts[3].
        /// </summary>
        public void drawpdf(PdfCanvas canvas, int pw, int ph, PageSize mPageSize)
        {
            pts = new List<PointF>();
            for (int i = 0; i < 5; i++) pts.Add(new PointF(0f, 0f));			// create 5 empty points
            ctr = 0;
            // Needs at least one dot; on an empty list, dots[0] throws.
            var start1 = dots[0].mAFEDot;
            var start2 = BLEPoint2Point(pw, ph, start1.X, start1.Y, (int)mPageSize.GetWidth(), (int)mPageSize.GetHeight());

            int fromIdx = 0, endIdx = dots.Count;
            int pw2 = (int)mPageSize.GetWidth(), ph2 = (int)mPageSize.GetHeight();

            // A short finished stroke becomes a polyline that starts at the first dot.
            if (dots.Count < 5 && dots[dots.Count - 1].mAFEDot.type == PenActionPenUp)
            {
                canvas.MoveTo(start2.X, start2.Y);
                for (int i = 1; i < endIdx; i++)
                {
                    BribeDor.Public.EvtStruct.AFEDot_ dot = dots[i].mAFEDot;
                    PointF end = BLEPoint2Point(pw, ph, dot.X, dot.Y, pw2, ph2);
                    canvas.LineTo(end.X, end.Y);
                    start1 = dot;
                }

            } else

            for (int i = fromIdx; i < endIdx; i++)
            {
                BribeDor.Public.EvtStruct.AFEDot_ dot = dots[i].mAFEDot;
                PointF end = BLEPoint2Point(pw, ph, dot.X, dot.Y, pw2, ph2);

                if (pts[0].IsEmpty)
                {
                    pts[0] = end;
                }
                else
                {
                    ctr++;                      // increment counter
                    pts[ctr] = end;				// add new point

                    if (ctr == 3)		// draw with 4 dots
                    {
                        // calculate new end point		
                        // end Point is the middle of 2nd and 4th point
                        pts[2] = new PointF((pts[1].X + pts[3].X) / 2, (pts[1].Y + pts[3].Y) / 2);

                        // 0=start, 1=control point, 2=target
                        // 4th point is only used to calculate the new end point
                        canvas.MoveTo(pts[0].X, pts[0].Y);
                        canvas.CurveTo(pts[1].X, pts[1].Y, pts[2].X, pts[2].Y);

                        pts[0] = pts[2];			// move Point2 to Point0 to continue with the line
                        pts[1] = pts[3];			// move Point3 to Point1 position
                        ctr = 1;					// set ctr =1 and continue reading points into Point2&3;
                    }

                    // Only the last dot of a finished stroke triggers drawing of the leftover
                    // points.
                    if (i == dots.Count - 1 && dots[i].mAFEDot.type == PenActionPenUp)
                    {
                        if (ctr > 0 && ctr < 4)
                        {
                            if (ctr == 1)
                            {
                                // if 1 point remained, draw a line from last proper bezier to this point
                                PointF lastp = new PointF(pts[ctr].X, pts[ctr].Y);
                                canvas.LineTo(lastp.X, lastp.Y);
                            } else
                            {
                                PointF p1, p2;
                                // With two leftovers both control points are pts[1]; three cannot
                                // remain because the window resets at ctr 3.
                                p1 = p2 = pts[ctr - 1];
                                canvas.CurveTo(p1.X, p1.Y, p2.X, p2.Y, pts[ctr].X, pts[ctr].Y);
                            }
                        }
                    }
                }
            }
        }

		#endregion
	}
}
