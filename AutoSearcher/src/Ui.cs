/*
 * Static factory helpers build WinForms controls in one shared style, using a four-color palette
 * and Segoe UI fonts, so forms get matching buttons, labels, wrapping flow panels, drop-down lists
 * and read-only grids. Error and Try give callers one way to handle failures: the exception is
 * passed to Log.Error and then shown to the user as a warning dialog. Button attaches the given
 * action to Click, and fills with Accent and white text only when primary is true.
 */
using System.ComponentModel;using AutoSearcher.Core;namespace AutoSearcher;internal static class Ui{public static readonly Color Ink=Color.FromArgb(27,46,48),Muted=Color.FromArgb(94,112,112),Accent=Color.FromArgb(23,104,90),Background=Color.FromArgb(244,247,246);public static Button Button(string text,Action action,bool primary=false)=>new Button(){Text=text,AutoSize=true,Height=36,MinimumSize=new Size(90,36),Padding=new(10,3,10,3),Margin=new(4),FlatStyle=FlatStyle.Flat,BackColor=primary?Accent:Color.White,ForeColor=primary?Color.White:Ink,Cursor=Cursors.Hand,FlatAppearance={BorderColor=Color.FromArgb(209,222,218)}}.With(b=>b.Click+=(_,_)=>action());
/// <summary>
/// A MaximumSize width of 1150 with height 0 makes auto-sized labels wrap long text at that width
/// while their height still grows freely.
/// </summary>
public static Label Label(string text,float size=10,bool bold=false)=>new(){Text=text,AutoSize=true,ForeColor=Ink,Font=new("Segoe UI",size,bold?FontStyle.Bold:FontStyle.Regular),Margin=new(6,8,6,8),MaximumSize=new(1150,0)};
public static FlowLayoutPanel Flow(params Control[] controls)=>new FlowLayoutPanel(){Dock=DockStyle.Top,AutoSize=true,WrapContents=true,Padding=new(5)}.With(f=>f.Controls.AddRange(controls));
/// <summary>
/// Callers must pass at least one item, because SelectedIndex is set to 0 after the items are
/// added; the first item also becomes the accessible name.
/// </summary>
public static ComboBox Combo(params string[] items)=>new ComboBox(){DropDownStyle=ComboBoxStyle.DropDownList,Width=180,Margin=new(5,9,5,5),AccessibleName=items.FirstOrDefault()}.With(c=>{c.Items.AddRange(items);c.SelectedIndex=0;});
public static DataGridView Grid()=>new(){Dock=DockStyle.Fill,BackgroundColor=Color.White,BorderStyle=BorderStyle.None,AllowUserToAddRows=false,AllowUserToDeleteRows=false,ReadOnly=true,RowHeadersVisible=false,SelectionMode=DataGridViewSelectionMode.FullRowSelect,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill,EnableHeadersVisualStyles=false,ColumnHeadersHeight=42,RowTemplate={Height=42},ColumnHeadersDefaultCellStyle=new(){BackColor=Background,ForeColor=Muted,Font=new("Segoe UI",9,FontStyle.Bold)},DefaultCellStyle=new(){Font=new("Segoe UI",10),ForeColor=Ink,SelectionBackColor=Color.FromArgb(220,239,233),SelectionForeColor=Ink,Padding=new(5)},AlternatingRowsDefaultCellStyle=new(){BackColor=Color.FromArgb(249,251,250)},CellBorderStyle=DataGridViewCellBorderStyle.SingleHorizontal,GridColor=Background};
/// <summary>
/// Each label is used both as the column's Name, for lookup by string, and as its header text.
/// </summary>
public static void Columns(DataGridView grid,params string[] labels){foreach(var label in labels)grid.Columns.Add(label,label);}
/// <summary>
/// The error is logged before the modal dialog opens, and the dialog shows only the exception's
/// message.
/// </summary>
public static void Error(IWin32Window owner,Exception e){Log.Error(e);MessageBox.Show(owner,e.Message,"Nie udało się wykonać operacji",MessageBoxButtons.OK,MessageBoxIcon.Warning);}
/// <summary>
/// Every exception from action is caught here and not rethrown, so the caller carries on after the
/// error has been logged and shown.
/// </summary>
public static void Try(IWin32Window owner,Action action){try{action();}catch(Exception e){Error(owner,e);}}
}
