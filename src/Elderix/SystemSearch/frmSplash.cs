namespace Elderix.SystemSearch
{
	using System;
	using System.Drawing;
	using System.Windows.Forms;
	
	/// <summary>
	/// Splash form that SplashScreen shows on its own thread while the program starts
	/// </summary>
	public class frmSplash : Form
	{
		private	Label	lblLoading;
		private	Label	lblVersion;
		private	Timer	myTimer;
		
		/// <summary>
		/// Set by SplashScreen from the starting thread; the timer then closes the form, as it
		/// does once SplashScreen is no longer active
		/// </summary>
		public	volatile	bool	ISClosing;
		
		public frmSplash()
		{
			this.lblLoading		=	new Label();
			this.lblLoading.Tag	=	"SplashLoading";
			this.lblLoading.Text	=	"Starting, please wait...";
			this.lblLoading.Dock	=	DockStyle.Fill;
			this.lblLoading.TextAlign	=	ContentAlignment.MiddleCenter;
			
			this.lblVersion		=	new Label();
			this.lblVersion.Dock	=	DockStyle.Bottom;
			this.lblVersion.TextAlign	=	ContentAlignment.MiddleCenter;
			
			this.myTimer		=	new Timer();
			this.myTimer.Interval	=	100;
			this.myTimer.Tick	+=	this.myTimer_Tick;
			
			this.Controls.Add(this.lblLoading);
			this.Controls.Add(this.lblVersion);
			this.ClientSize		=	new Size(320, 120);
			this.FormBorderStyle	=	FormBorderStyle.FixedSingle;
			this.ControlBox		=	false;
			this.ShowInTaskbar	=	false;
			this.StartPosition	=	FormStartPosition.CenterScreen;
			this.Text		=	"SystemSearch";
		}
		
		/// <summary>
		/// Show the version and (re)start the timer that waits for ISClosing
		/// </summary>
		/// <param name="currentVersion"></param>
		public void	resetTimerForDetection(object currentVersion)
		{
			this.lblVersion.Text	=	"Version " + currentVersion;
			this.myTimer.Stop();
			this.myTimer.Start();
		}
		
		protected override void	OnLoad(EventArgs e)
		{
			Language.Instance.localize(this);
			base.OnLoad(e);
		}
		
		private void	myTimer_Tick(object sender, EventArgs e)
		{
			if	( this.ISClosing == true || SplashScreen.isActive == false )
			{
				this.myTimer.Stop();
				this.Close();
			}
		}
	}
}
