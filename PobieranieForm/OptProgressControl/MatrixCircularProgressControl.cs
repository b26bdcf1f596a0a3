using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Timers;

namespace OptProgressControl
{
    /// <summary>
    /// Spinner made of spokes fanning out from the centre. A timer turns the whole fan by one spoke
    /// spacing per tick, and Text is drawn upright in the middle.
    /// </summary>
    public class MatrixCircularProgressControl : UserControl
    {
        private struct Spoke
        {
            public PointF StartPoint;
            public PointF EndPoint;

            public Spoke(PointF pt1, PointF pt2)
            {
                StartPoint = pt1;
                EndPoint = pt2;
            }
        } 

        public enum Direction
        {
            CLOCKWISE,
            ANTICLOCKWISE
        } 

        /// <summary>
        /// Timer period in milliseconds. Interval falls back to this for zero or negative values.
        /// </summary>
        private const int DEFAULT_INTERVAL = 60;
        private const int DEFAULT_TICK_WIDTH = 2;
        private const int MINIMUM_INNER_RADIUS = 11;
        private const int MINIMUM_OUTER_RADIUS = 12;
        private const int MINIMUM_PEN_WIDTH = 2;

        /// <summary>
        /// Radii scale with the smaller side. For a 50x50 control the inner radius is (int)8.75 =
        /// 8, raised to 11, and the outer is (int)15.625 = 15.
        /// </summary>
        private const float INNER_RADIUS_FACTOR = 0.175f;
        private const float OUTER_RADIUS_FACTOR = 0.3125f;

        private int            m_Interval;
        private Pen            m_Pen;
        private PointF         m_CentrePt;
        private int            m_InnerRadius;
        private int            m_OuterRadius;
        private int            m_SpokesCount;
        private int            m_AlphaChange;
        private int            m_AlphaLowerLimit;
        private float          m_StartAngle;
        private float          m_AngleIncrement;
        private Direction      m_Rotation;
        private System.Timers.Timer m_Timer;

        private List<Spoke>    m_Spokes;

        private System.ComponentModel.IContainer components;

        private readonly Color DEFAULT_TICK_COLOR = Color.FromArgb(58, 58, 58);
        /// <summary>
        /// At this size both radii hit their minimums, 11 and 12, so each spoke is one pixel long
        /// plus its round caps.
        /// </summary>
        private Size MINIMUM_CONTROL_SIZE = new Size(28, 28);

        public int Interval
        {
            get { return m_Interval; }
            set 
            { 
                if (value > 0)
                {
                     m_Interval = value;
                }
                else
                {
                    m_Interval = DEFAULT_INTERVAL;
                }
            }
        } 

        public Color TickColor
        {
            get; set;
        } 

        public Direction Rotation
        {
            get
            {
                return m_Rotation;
            }

            set
            { 
                m_Rotation = value;
                CalculateSpokesPoints();
            }
        } 

        public float StartAngle
        {
            get { return m_StartAngle; }
            set { m_StartAngle = value; }
        }

        public int Value { get; set; }

        public MatrixCircularProgressControl()
        {
                         this.DoubleBuffered = true;
            InitializeComponent();

                         this.BackColor      = Color.Transparent;
            TickColor                        = DEFAULT_TICK_COLOR;
            this.MinimumSize                 = MINIMUM_CONTROL_SIZE;
            Interval                         = DEFAULT_INTERVAL;
            StartAngle                       = 270;

            // Twelve spokes, 360 / 12 = 30 degrees apart. This, the alpha limit and the pen must
            // be set before Rotation below, because its setter runs CalculateSpokesPoints, which
            // divides by the count and writes the pen width.
            m_SpokesCount                    = 12;
            // Alpha step is (255 - 15) / 12 = 20, so the spokes fade 255, 235, ... 35.
            m_AlphaLowerLimit                = 15;
            m_Pen                            = new Pen(TickColor, MINIMUM_PEN_WIDTH);
            m_Pen.EndCap                     = m_Pen.StartCap = LineCap.Round;

            Rotation                         = Direction.CLOCKWISE;
            CalculateSpokesPoints();

            // The control is the SynchronizingObject, so once its handle exists Elapsed runs on
            // the UI thread. Start copies Interval again, so later values such as the designer's
            // 100 apply there.
            m_Timer                          = new System.Timers.Timer(Interval);
            m_Timer.SynchronizingObject      = this;
            m_Timer.Elapsed                 += new ElapsedEventHandler(OnTimerElapsed);
        }
   
        /// <summary>
        /// Calculates the end points of all the spokes about the mid point.
        /// </summary>
        private void CalculateSpokesPoints()
        {
            // OnPaint indexes spokes 0 to m_SpokesCount - 1, so the list must hold exactly that
            // many.
            m_Spokes                         = new List<Spoke>();

            // Calculate the angle increment between any 2 spokes
            m_AngleIncrement                 = 360.0f / m_SpokesCount;
            // Reduce the brightness of each spoke by this amount
            m_AlphaChange                    = (255 - m_AlphaLowerLimit) / m_SpokesCount;

            // Calculate the inner and outer radius of the control
            int dim                          = (this.Width < this.Height) ? this.Width : this.Height;
            m_CentrePt                       = new PointF(this.Width / 2, this.Height / 2);
            // Integer division: a 50-pixel side gives width 3.
            m_Pen.Width                      = dim / 15;
            if (m_Pen.Width < MINIMUM_PEN_WIDTH)
            {
                m_Pen.Width                  = MINIMUM_PEN_WIDTH;
            }

            m_InnerRadius                    = (int)(dim * INNER_RADIUS_FACTOR);
            if (m_InnerRadius < MINIMUM_INNER_RADIUS)
            {
                m_InnerRadius                = MINIMUM_INNER_RADIUS;
            }

            m_OuterRadius                    = (int)(dim * OUTER_RADIUS_FACTOR);
            if (m_OuterRadius < MINIMUM_OUTER_RADIUS)
            {
                m_OuterRadius                = MINIMUM_OUTER_RADIUS;
            }

            // Start from angle 0
            float currAngle                  = 0;

            // Points are relative to (0,0), and OnPaint moves the origin to the centre. With y
            // pointing down, CLOCKWISE puts each dimmer spoke 30 degrees behind the previous one
            // as StartAngle grows.
            for (int i = 0; i < m_SpokesCount; i++)
            {
                // Calculate the 2 end points of the spoke
                PointF innerPt               = new PointF(m_InnerRadius * (float)Math.Cos(ConvertDegreesToRadians(currAngle)),
                                                          m_InnerRadius * (float)Math.Sin(ConvertDegreesToRadians(currAngle)));
                PointF outerPt               = new PointF(m_OuterRadius * (float)Math.Cos(ConvertDegreesToRadians(currAngle)),
                                                          m_OuterRadius * (float)Math.Sin(ConvertDegreesToRadians(currAngle)));

                // Create the spoke and add it to the list
                Spoke spoke                  = new Spoke(innerPt, outerPt);
                m_Spokes.Add(spoke);

                // Set the angle of the next spoke
                if (Rotation == Direction.CLOCKWISE)
                {
                     currAngle              -= m_AngleIncrement;
                }
                else if (Rotation == Direction.ANTICLOCKWISE)
                {
                     currAngle              += m_AngleIncrement;
                }
            }
            }

        /// <summary>
        /// Radii, pen width and centre depend on size, so they are recomputed on resize.
        /// </summary>
        protected override void OnClientSizeChanged(EventArgs e)
        {
            CalculateSpokesPoints();
            base.OnClientSizeChanged(e);
        }
     
        /// <summary>
        /// Rotates the spokes by the angle increment.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnTimerElapsed(object sender, ElapsedEventArgs e)
        {
            if (Rotation == Direction.CLOCKWISE)
            {
                // Steps by one spoke spacing so the spokes land on the same positions. 330 + 30
                // reaches 360 and wraps to 0.
                m_StartAngle += m_AngleIncrement;
                if (m_StartAngle >= 360)
                {
                    m_StartAngle = 0;
                }
            }
            else if (Rotation == Direction.ANTICLOCKWISE)
            {
                m_StartAngle -= m_AngleIncrement;
                if (m_StartAngle <= -360)
                {
                    m_StartAngle = 0;
                }
            }

            this.Invalidate();
        }
     
        protected override void OnPaint(PaintEventArgs e)
        {
            // Drawn before the transforms, so the text stays upright at the centre.
            string         sText            = this.Text;
            SolidBrush     stringBrush      = new SolidBrush(Color.Black); // set the color of the string text
            StringFormat   stringFormat     = new StringFormat();
            stringFormat.LineAlignment      = StringAlignment.Center;
            stringFormat.Alignment          = StringAlignment.Center;
            e.Graphics.DrawString(sText, this.Font, stringBrush, this.m_CentrePt.X, this.m_CentrePt.Y,  stringFormat);
            stringBrush.Dispose();
            stringFormat.Dispose();

            // Smooth out the edges of the spokes
            e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            e.Graphics.SmoothingMode = SmoothingMode.HighQuality;

            // First transform the graphics centre to the mid point of the control
            e.Graphics.TranslateTransform(m_CentrePt.X, m_CentrePt.Y, MatrixOrder.Prepend);

            // Rotate the graphics to the desired start angle
            e.Graphics.RotateTransform(m_StartAngle, MatrixOrder.Prepend);

            // We will use shades of the tick colour to give the illusion
            // of a comet chasing its own tail. To do this, we will reduce
            // the brightness of each spoke as we traverse through the entire list.
            int brightness                   = 255;
            // With step 20 the last alpha is 35, so the reset below is not reached with these
            // fixed values.
            for (int i = 0; i < m_SpokesCount; i++)
            {
                // Set the colour of the pen to the respective shade
                // of the tick colour
                m_Pen.Color                  = Color.FromArgb( brightness,this.TickColor);
                // Draw the spoke
                e.Graphics.DrawLine(m_Pen, m_Spokes[i].StartPoint, m_Spokes[i].EndPoint);

                // Reduce the brightness for the next spoke
                brightness                  -= m_AlphaChange;

                // Reset when we reach the lower limit
                if (brightness < m_AlphaLowerLimit)
                {
                     brightness              = 255 - m_AlphaChange;
                }
            }

            // Reset rotation
            e.Graphics.RotateTransform(-m_StartAngle, MatrixOrder.Append);

            // Reset the graphics centre
            e.Graphics.TranslateTransform(-m_CentrePt.X, -m_CentrePt.Y, MatrixOrder.Append);
        }

        private double ConvertDegreesToRadians(float degrees)
        {
            return (Math.PI / 180) * degrees;
        }
     
        /// <summary>
        /// Starts the animation.
        /// </summary>
        public void Start()
        {
            if (m_Timer != null)
            {
                m_Timer.Interval         = Interval;
                m_Timer.Enabled          = true;
            }
        }
     
        /// <summary>
        /// Stops the animation.
        /// </summary>
        public void Stop()
        {
            if (m_Timer != null)
            {
                m_Timer.Enabled          = false;
            }
        } 

     #region Custom Code
        // NOTE     : Dont touch this region, contents are auto generated

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            if (disposing)
            {
                m_Timer.Dispose();
                m_Pen.Dispose();
            }

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components               = new System.ComponentModel.Container();
            this.AutoScaleMode            = AutoScaleMode.Font;
        }
        #endregion
    }
}
