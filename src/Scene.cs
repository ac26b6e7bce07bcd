/*
 * Draws the installer window by hand: a close cross, a round status mark, title and detail text,
 * and either a progress bar or, after a failure, two buttons. The caller sets the public text,
 * progress, hover flags and phase, and calls Advance with the elapsed seconds before each Paint to
 * move the animations. The caller uses the same box rectangles for hit testing. For an Arabic UI
 * the close box and the two buttons swap sides, and the bar fills and sweeps from the right.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace ValvoVio.WebInstaller
{
    /// <summary>
    /// The painted window in 96-dpi units on the 420×400 client area; the form scales the
    /// Graphics by px before Paint.
    /// </summary>
    sealed class Scene
    {
        static readonly Color Accent=Color.FromArgb(0,103,192);
        static readonly Color Ink=Color.FromArgb(32,32,32);
        static readonly Color Muted=Color.FromArgb(96,96,96);
        static readonly Color Track=Color.FromArgb(230,230,230);
        /// <summary>
        /// Used only for the hairline: 1/px scene units is one device pixel once the Graphics is
        /// scaled by px.
        /// </summary>
        readonly float px;
        /// <summary>
        /// Total seconds passed to Advance. It drives the spinner angle and the sweeping bar.
        /// </summary>
        double time;
        /// <summary>
        /// The fraction the bar actually draws. It trails Progress and is reset to 0 whenever a run
        /// starts.
        /// </summary>
        float shown;

        public string Title="";
        public string Detail="";
        // 0 to 1; below 0 there is no percentage and the bar moves to and fro.
        public float Progress=-1;
        public Phase Phase { get; private set; }
        public string PrimaryLabel="";
        public string SecondaryLabel="";
        public bool CloseHover,PrimaryHover,SecondaryHover;

        public Scene(float px)
        {
            this.px=px;
        }

        public RectangleF CloseBox { get { return new RectangleF(Localizer.Arabic ? 8 : 376,8,36,36); } }
        public RectangleF PrimaryBox { get { return new RectangleF(Localizer.Arabic ? 214 : 46,328,160,40); } }
        public RectangleF SecondaryBox { get { return new RectangleF(Localizer.Arabic ? 46 : 214,328,160,40); } }

        public void SetPhase(Phase phase)
        {
            Phase=phase;
            // Going back to Running restarts the bar from empty, so a retry doesn't begin at the
            // last run's fill. Progress itself keeps whatever was last set.
            if(phase==Phase.Running) shown=0;
        }

        public void Advance(double seconds)
        {
            // A step of 1/14 s (about 71 ms) or longer moves shown all the way to Progress in one
            // go. While Progress is below 0, shown stays where it was.
            time+=seconds;
            // The bar eases toward Progress, closing about a fifth of the gap every 15 ms tick.
            if(Progress>=0) shown+=(Progress-shown)*(float)Math.Min(1.0,seconds*14);
        }

        public void Paint(Graphics g)
        {
            g.SmoothingMode=SmoothingMode.AntiAlias;
            g.Clear(Color.White);
            float hairline=1f/px;
            using(var pen=new Pen(CloseHover ? Ink : Muted,1.6f))
            {
                RectangleF c=CloseBox;
                if(CloseHover) using(var hover=new SolidBrush(Track)) g.FillRectangle(hover,c);
                g.DrawLine(pen,c.X+13,c.Y+13,c.Right-13,c.Bottom-13);
                g.DrawLine(pen,c.Right-13,c.Y+13,c.X+13,c.Bottom-13);
            }

            var mark=new RectangleF(174,74,72,72);
            if(Phase==Phase.Running)
            {
                using(var track=new Pen(Track,6)) g.DrawEllipse(track,mark);
                // The 90-degree arc starts at time*360 degrees, taken modulo 360, so it goes round
                // once a second.
                using(var arc=new Pen(Accent,6) { StartCap=LineCap.Round,EndCap=LineCap.Round })
                    g.DrawArc(arc,mark,(float)(time*360%360),90);
            }
            else
            {
                bool done=Phase==Phase.Done;
                using(var fill=new SolidBrush(done ? Color.FromArgb(16,124,16) : Color.FromArgb(196,43,28))) g.FillEllipse(fill,mark);
                using(var pen=new Pen(Color.White,6) { StartCap=LineCap.Round,EndCap=LineCap.Round,LineJoin=LineJoin.Round })
                {
                    if(done) g.DrawLines(pen,new[] { new PointF(193,111),new PointF(205,123),new PointF(228,98) });
                    else { g.DrawLine(pen,196,96,224,124); g.DrawLine(pen,224,96,196,124); }
                }
            }

            using(var format=new StringFormat { Alignment=StringAlignment.Center,Trimming=StringTrimming.EllipsisWord })
            using(var titleFont=new Font("Segoe UI",19f,FontStyle.Bold,GraphicsUnit.Pixel))
            using(var detailFont=new Font("Segoe UI",13.5f,GraphicsUnit.Pixel))
            using(var ink=new SolidBrush(Ink))
            using(var muted=new SolidBrush(Muted))
            {
                // Right-to-left only changes how each line runs; the text stays centred in the
                // same rectangles.
                if(Localizer.Arabic) format.FormatFlags|=StringFormatFlags.DirectionRightToLeft;
                g.DrawString(Title,titleFont,ink,new RectangleF(30,170,360,52),format);
                g.DrawString(Detail,detailFont,muted,new RectangleF(30,226,360,72),format);

                // A failed run draws its buttons just below where the bar would be and returns
                // early, so no bar is painted in this phase.
                if(Phase==Phase.Failed)
                {
                    format.LineAlignment=StringAlignment.Center;
                    using(var primary=new SolidBrush(PrimaryHover ? Color.FromArgb(0,84,160) : Accent))
                        g.FillRectangle(primary,PrimaryBox);
                    using(var white=new SolidBrush(Color.White)) g.DrawString(PrimaryLabel,detailFont,white,PrimaryBox,format);
                    if(SecondaryHover) using(var hover=new SolidBrush(Track)) g.FillRectangle(hover,SecondaryBox);
                    using(var border=new Pen(Color.FromArgb(200,200,200),hairline))
                        g.DrawRectangle(border,SecondaryBox.X,SecondaryBox.Y,SecondaryBox.Width,SecondaryBox.Height);
                    g.DrawString(SecondaryLabel,detailFont,ink,SecondaryBox,format);
                    return;
                }
            }

            var bar=new RectangleF(60,322,300,6);
            using(var track=new SolidBrush(Track)) g.FillRectangle(track,bar);
            using(var fill=new SolidBrush(Accent))
            {
                if(Progress<0)
                {
                    // A quarter-width segment sweeping across the track once every 1.6 s.
                    float x=(float)(time/1.6%1.0)*(bar.Width*1.25f)-bar.Width*0.25f;
                    // x runs from -75 to 300, so the quarter-width segment slides in past the left
                    // end and out past the right, and clipping trims it to the track. At 0.8 s, x
                    // = 0.5*375 - 75 = 112.5, which gives a fill from 172.5 to 247.5.
                    float left=Math.Max(bar.X,bar.X+x),right=Math.Min(bar.Right,bar.X+x+bar.Width*0.25f);
                    // Both ends are reflected about the bar's centre (X + Right = 420). A centred
                    // segment such as 172.5 to 247.5 stays put, while 60 to 100 becomes 320 to
                    // 360.
                    if(Localizer.Arabic) { float mirrored=bar.X+bar.Right-right; right=bar.X+bar.Right-left; left=mirrored; }
                    if(right>left) g.FillRectangle(fill,left,bar.Y,right-left,bar.Height);
                }
                else
                {
                    // Clamping stops a Progress above 1, which shown eases toward, from drawing
                    // past the track.
                    float width=bar.Width*Math.Max(0f,Math.Min(1f,shown));
                    // Right to left, the bar fills from the right end.
                    g.FillRectangle(fill,Localizer.Arabic ? bar.Right-width : bar.X,bar.Y,width,bar.Height);
                }
            }
        }
    }
}
