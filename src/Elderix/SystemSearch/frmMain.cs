/*
 * Builds the main window in code: a menu listing each language that Language.getLanguages returns,
 * above a read-only grid bound to the language pack table. Each control whose text is translated
 * carries its string key in Tag. Language.Instance.localize relabels these controls when the form
 * loads and again after each successful pick from the menu.
 */
namespace Elderix.SystemSearch
{
	using System;
	using System.Data;
	using System.Drawing;
	using System.Windows.Forms;
	
	/// <summary>
	/// Main window: the language menu and the list of language packs
	/// </summary>
	public class frmMain : Form
	{
		private	MenuStrip		mnuMain;
		private	ToolStripMenuItem	mnuLanguage;
		private	DataGridView		grdPackages;
		
		/// <param name="packages">The language pack list; null shows an empty list</param>
		public frmMain(DataTable packages)
		{
			this.mnuLanguage		=	new ToolStripMenuItem("Language");
			this.mnuLanguage.Tag		=	"MenuLanguage";
			foreach ( String language in Language.getLanguages() )
			{
				// Each item's text is a display name such as "Deutsch"; the click handler and the
				// check-mark handler pass that text back to Language.
				this.mnuLanguage.DropDownItems.Add(new ToolStripMenuItem(language, null, this.mnuLanguageItem_Click));
			}
			this.mnuLanguage.DropDownOpening	+=	this.mnuLanguage_DropDownOpening;
			
			this.mnuMain		=	new MenuStrip();
			this.mnuMain.Items.Add(this.mnuLanguage);
			
			this.grdPackages		=	new DataGridView();
			this.grdPackages.Dock		=	DockStyle.Fill;
			this.grdPackages.ReadOnly	=	true;
			this.grdPackages.AllowUserToAddRows	=	false;
			// With generated columns off, only the four columns added below appear. Each binds by
			// DataPropertyName to the table column of the same name and keeps its English header
			// until localize replaces it by its Tag key.
			this.grdPackages.AutoGenerateColumns	=	false;
			this.addColumn("Name", "ColumnName");
			this.addColumn("Description", "ColumnDescription");
			this.addColumn("Version", "ColumnVersion");
			this.addColumn("Language", "ColumnLanguage");
			this.grdPackages.DataSource	=	packages;
			
			this.Controls.Add(this.grdPackages);
			// The menu is added after the grid so that it docks to the top edge first and the Fill
			// grid takes the rest of the window.
			this.Controls.Add(this.mnuMain);
			this.MainMenuStrip	=	this.mnuMain;
			this.ClientSize		=	new Size(640, 320);
			this.Tag		=	"MainTitle";
			this.Text		=	"SystemSearch";
		}
		
		private void	addColumn(String name, String tag)
		{
			var	column	=	new DataGridViewTextBoxColumn();
			column.DataPropertyName	=	name;
			column.HeaderText	=	name;
			column.Tag		=	tag;
			column.AutoSizeMode	=	DataGridViewAutoSizeColumnMode.Fill;
			this.grdPackages.Columns.Add(column);
		}
		
		protected override void	OnLoad(EventArgs e)
		{
			Language.Instance.localize(this);
			base.OnLoad(e);
		}
		
		private void	mnuLanguage_DropDownOpening(object sender, EventArgs e)
		{
			foreach ( ToolStripMenuItem item in this.mnuLanguage.DropDownItems )
			{
				item.Checked	=	Language.Instance.isCurrentLanguage(item.Text);
			}
		}
		
		private void	mnuLanguageItem_Click(object sender, EventArgs e)
		{
			// setUiLanguage returns false for a name it does not know, and the labels then stay as
			// they are.
			if	( Language.Instance.setUiLanguage(((ToolStripMenuItem) sender).Text) == true )
			{
				Language.Instance.localize(this);
				// Mono's grid does not repaint its headers when their text changes
				this.grdPackages.Invalidate();
			}
		}
	}
}
