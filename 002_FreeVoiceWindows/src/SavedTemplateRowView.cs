/*
 * Builds one row for a saved template on a Canvas, using node geometry from a design contract.
 * SavedTemplatePresentation.From picks the status, listen and manage nodes, plus the TEXT child of
 * each button node, and derives the row height. SavedTemplateRowView then places the status text
 * and the two buttons relative to the row origin. Every element gets an automation id built from
 * the template Guid, along with the row index and the id of its source node.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
namespace FreeVoice.Windows;
public sealed record SavedTemplatePresentation(DesignNode Status,DesignNode Listen,DesignNode ListenCaption,DesignNode Manage,DesignNode ManageCaption,double RowHeight){
/// <summary>
/// The origin takes X from Status but Y from Listen. Width runs from the status left edge to the
/// manage right edge: with Status.X=10, Manage.X=200 and Manage.W=40 it is 230.
/// </summary>
public double X=>Status.X;public double Y=>Listen.Y;public double Width=>Manage.X+Manage.W-X;
public static string SavedSummary(int count)=>$"{count} 条发音 · 本机保存";
/// <summary>
/// Single throws if an id is missing or appears twice, or if a button node has zero or several TEXT
/// children. RowHeight is the vertical distance from the status node to node "156:810".
/// </summary>
public static SavedTemplatePresentation From(DesignContract contract){var n=contract.Nodes;var c=n.Single(x=>x.Id=="156:805");var l=n.Single(x=>x.Id=="156:806");var m=n.Single(x=>x.Id=="156:808");return new SavedTemplatePresentation(c,l,n.Single(x=>x.Parent==l.Id&&x.Type=="TEXT"),m,n.Single(x=>x.Parent==m.Id&&x.Type=="TEXT"),n.Single(x=>x.Id=="156:810").Y-c.Y);}}
public sealed class SavedTemplateRowView
{
 public Canvas Root{get;}public Button Listen{get;}public Button Manage{get;}
 /// <summary>
 /// The "N" format writes the Guid as 32 digits without hyphens, so ids from different templates
 /// never collide. The status text is cut with an ellipsis on one line, and its tooltip shows the
 /// full text.
 /// </summary>
 public SavedTemplateRowView(SavedTemplatePresentation layout,string status,bool canListen,bool canManage,int index,Guid templateId)
 {var prefix="saved-template-"+templateId.ToString("N");Root=new(){Width=layout.Width,Height=layout.RowHeight,HorizontalAlignment=HorizontalAlignment.Left,VerticalAlignment=VerticalAlignment.Top};Identify(Root,prefix,null,index,"发音模板行");var text=DesignSurface.TextFrom(layout.Status,status);text.SingleLineEllipsis=true;text.ToolTip=status;Add(text,layout.Status.X-layout.X,layout.Status.Y-layout.Y,layout.Status.W,layout.Status.H,prefix+"-status",layout.Status.Id,index,status);Listen=Action(layout.Listen,layout.ListenCaption,"试听",canListen,prefix+"-listen",index,layout);Manage=Action(layout.Manage,layout.ManageCaption,"管理",canManage,prefix+"-manage",index,layout);}
 /// <summary>
 /// The caption is offset by its distance from the button node, and the button by its distance from
 /// the row origin. Both are sized from their own nodes.
 /// </summary>
 private Button Action(DesignNode buttonNode,DesignNode labelNode,string label,bool enabled,string id,int index,SavedTemplatePresentation layout){var text=DesignSurface.TextFrom(labelNode,label);text.Width=labelNode.W;text.Height=labelNode.H;Identify(text,id+"-caption",labelNode.Id,index,label);var content=new Canvas{Width=buttonNode.W,Height=buttonNode.H};Canvas.SetLeft(text,labelNode.X-buttonNode.X);Canvas.SetTop(text,labelNode.Y-buttonNode.Y);content.Children.Add(text);var button=new Button{Content=content,Template=TextButtonTemplate(),Background=Brushes.Transparent,BorderThickness=new Thickness(0),Padding=new Thickness(0),IsEnabled=enabled,FocusVisualStyle=null,HorizontalContentAlignment=HorizontalAlignment.Stretch,VerticalContentAlignment=VerticalAlignment.Stretch};Add(button,buttonNode.X-layout.X,buttonNode.Y-layout.Y,buttonNode.W,buttonNode.H,id,buttonNode.Id,index,label);return button;}
 /// <summary>
 /// Root must already be assigned, because each element is appended to Root.Children.
 /// </summary>
 private void Add(FrameworkElement e,double x,double y,double w,double h,string id,string? source,int index,string name){e.Width=w;e.Height=h;Canvas.SetLeft(e,x);Canvas.SetTop(e,y);Identify(e,id,source,index,name);Root.Children.Add(e);}
 /// <summary>
 /// Tag and AutomationId get the same id. The source id is null only for the row Canvas itself.
 /// </summary>
 private static void Identify(FrameworkElement e,string id,string? source,int index,string name){e.Tag=id;AutomationProperties.SetAutomationId(e,id);AutomationProperties.SetName(e,name);RuntimeFieldIdentity.SetSourceNodeId(e,source);RuntimeFieldIdentity.SetRowIndex(e,index);}
 /// <summary>
 /// The XAML is parsed again on every call, so each button gets its own template. A disabled button
 /// is drawn at 0.45 opacity.
 /// </summary>
 private static ControlTemplate TextButtonTemplate()=>(ControlTemplate)XamlReader.Parse("<ControlTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" TargetType=\"Button\"><Border Background=\"{TemplateBinding Background}\" CornerRadius=\"8\"><ContentPresenter HorizontalAlignment=\"Stretch\" VerticalAlignment=\"Stretch\"/></Border><ControlTemplate.Triggers><Trigger Property=\"IsEnabled\" Value=\"False\"><Setter Property=\"Opacity\" Value=\"0.45\"/></Trigger></ControlTemplate.Triggers></ControlTemplate>");
}
