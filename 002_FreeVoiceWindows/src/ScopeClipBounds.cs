/*
 * Finds the part of an element that is visible within a scope. It maps the element's bounds into
 * scope coordinates, then intersects them with the bounds of every clipping element from the
 * element up to the window. The result is finally limited to the scope's own size. When nothing
 * overlaps, Rect.Intersect returns Rect.Empty.
 */
using System.Windows;
using System.Windows.Media;
namespace FreeVoice.Windows;
public static class ScopeClipBounds
{
 /// <summary>Returns the element's visible interval in the supplied scope's coordinate space.</summary>
 public static Rect VisibleRect(Window owner,FrameworkElement scope,FrameworkElement element)
 {if(!owner.Dispatcher.CheckAccess()||Window.GetWindow(scope)!=owner||Window.GetWindow(element)!=owner)throw new InvalidOperationException("字段裁剪必须来自同一窗口及UI线程。");
 var visible=Transform(element,new Rect(0,0,element.ActualWidth,element.ActualHeight),owner,scope);
 // The walk starts at the element itself. An explicit Clip takes precedence over ClipToBounds,
 // which uses the element's actual size.
 for(var current=(DependencyObject?)element;current!=null;current=VisualTreeHelper.GetParent(current))
 {if(current is FrameworkElement item&&(item.ClipToBounds||item.Clip!=null)){var bounds=item.Clip?.Bounds??new Rect(0,0,item.ActualWidth,item.ActualHeight);visible.Intersect(Transform(item,bounds,owner,scope));}if(current==owner)break;}
 visible.Intersect(new Rect(0,0,scope.ActualWidth,scope.ActualHeight));return visible;}
 /// <summary>
 /// This throws if the element lies outside the owner window or shares no visual ancestor with the
 /// scope.
 /// </summary>
 private static Rect Transform(FrameworkElement value,Rect local,Window owner,FrameworkElement scope)
 {if((value!=owner&&Window.GetWindow(value)!=owner)||value.FindCommonVisualAncestor(scope)==null)throw new InvalidOperationException("字段裁剪不能跨窗口或独立Visual树。");return value==scope?local:value.TransformToVisual(scope).TransformBounds(local);}
}
