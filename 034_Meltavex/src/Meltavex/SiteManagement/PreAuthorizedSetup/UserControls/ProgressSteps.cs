/*
 * Draws a step indicator across the top panel: one dot per step, lines joining neighbouring dots,
 * and a "Step n" label under each dot. The hidden designer controls act only as templates,
 * supplying the images and sizes for the controls built at run time. ShowProgressDots takes a
 * 1-based step number and fills only that step's dot.
 */
using Meltavex.SiteManagement.PreAuthorizedSetup.StaticClasses;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Meltavex.SiteManagement.PreAuthorizedSetup.UserControls
{
    public partial class ProgressSteps : UserControl
    {
        public ProgressSteps()
        {
            InitializeComponent();
        }
        public void ShowProgressDots(int currentStep)
        {
            var dotsList = new List<PictureBox>();
            var lineList = new List<PictureBox>();
            var labelList = new List<Label>();
            var i = 0;
            for (i = 0; i < Steps.NumberOfSteps - 1; i++)
            {
                lineList.Add(new PictureBox() { Image = pbxLine.Image, SizeMode = PictureBoxSizeMode.StretchImage });
            }

            for (i = 0; i < Steps.NumberOfSteps; i++)
            {
                // currentStep is 1-based while i is 0-based, so a currentStep of 0 or above
                // Steps.NumberOfSteps leaves every dot empty.
                if (i == currentStep - 1)
                {
                    dotsList.Add(new PictureBox()
                    {
                        Location = new Point(1, 1),
                        Size = pbxDotFilled.Size,
                        Image = pbxDotFilled.Image,
                    });
                }
                else
                {
                    dotsList.Add(new PictureBox()
                    {
                        Location = new Point(1, 1),
                        Size = pbxDotEmpty.Size,
                        Image = pbxDotEmpty.Image,
                    });
                }
                labelList.Add(new Label() { Location = new Point(1, 1), Size = lblStepX.Size, Text = string.Format("Step {0}", (i + 1)) });
            }

            // -- Get the needed width for the dots and draw them
            var spaceBetweenDots = (double)panelTop.Width / Steps.NumberOfSteps;
            // Each step gets an equal share of the panel width, and its dot starts in the middle
            // of that share. With a width of 775 and 5 steps, each share is 155 and the dots start
            // at x 77, 232 and 387 after truncation.
            var locX = spaceBetweenDots / 2;

            for (i = 0; i < Steps.NumberOfSteps; i++)
            {
                dotsList[i].Location = new Point((int)locX, 15);
                panelTop.Controls.Add(dotsList[i]);
                if (i > 0)
                {
                    // The line runs from the right edge of the previous dot to the left edge of
                    // this one, for example from 94 to 232 (width 138), at y = 15 + 17/2 - 1 = 22
                    // for 17-pixel dots.
                    var pointA = (dotsList[i - 1].Location.X + dotsList[i - 1].Size.Width);
                    var locLineY = dotsList[i - 1].Location.Y + dotsList[i].Size.Height / 2 - 1;
                    var pointB = (dotsList[i].Location.X);
                    lineList[i - 1].Location = new Point(pointA, locLineY);
                    lineList[i - 1].Size = new Size(pointB - pointA, pbxLine.Size.Height);
                    panelTop.Controls.Add(lineList[i - 1]);
                }
                // Each label is placed 13 pixels left of its dot's x and below the dot.
                labelList[i].Location = new Point((int)locX - 13, 35);
                panelTop.Controls.Add(labelList[i]);

                locX += spaceBetweenDots;
            }
        }
    }
}
