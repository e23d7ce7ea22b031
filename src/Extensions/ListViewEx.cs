/*
 * Searches WPF element trees breadth-first and walks up parent chains. For each node it chooses
 * between the visual tree, the logical tree and the Blocks or Inlines of flow content.
 * GetSafeChildren and GetSafeParent hold that choice, and the public finders share one pattern:
 * enqueue the start node, test each dequeued node, then enqueue its children. The match nearest
 * the start, counting the start itself, is therefore returned. Every finder returns null for a
 * null start or when nothing matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace ZalreLia.Extensions;

public static class ListViewEx
{
    private static DependencyObject GetSafeParent(DependencyObject d)
    {
        if (d is null)
        {
            return null;
        }

        // FrameworkContentElement must be tested before ContentElement because it derives from it.
        // Other content elements ask ContentOperations, visuals use the visual tree, and anything
        // else falls back to its logical parent.
        return d switch
        {
            FrameworkContentElement fce => fce.Parent,
            ContentElement ce => ContentOperations.GetParent(ce),
            Visual or Visual3D => VisualTreeHelper.GetParent(d),
            _ => LogicalTreeHelper.GetParent(d)
        };
    }

    private static IEnumerable<DependencyObject> GetSafeChildren(DependencyObject d)
    {
        if (d is null)
        {
            yield break;
        }

        // A visual node yields only its visual children and returns here, so its logical children
        // are not produced by this method.
        if (d is Visual || d is Visual3D)
        {
            var count = VisualTreeHelper.GetChildrenCount(d);
            for (var i = 0; i < count; i++)
            {
                yield return VisualTreeHelper.GetChild(d, i);
            }

            yield break;
        }

        // Support content-only trees such as FlowDocument/Paragraph/Span before visuals are attached.
        foreach (var child in LogicalTreeHelper.GetChildren(d))
        {
            if (child is DependencyObject dep)
            {
                yield return dep;
            }
        }

        // After the logical children, the four flow containers also yield their Blocks or Inlines
        // directly. Any other non-visual node stops after its logical children.
        switch (d)
        {
            case FlowDocument doc:
                foreach (var block in doc.Blocks.OfType<Block>())
                {
                    if (block is not null)
                    {
                        yield return block;
                    }
                }

                yield break;

            case Section section:
                foreach (var block in section.Blocks.OfType<Block>())
                {
                    if (block is not null)
                    {
                        yield return block;
                    }
                }

                yield break;

            case Paragraph paragraph:
                foreach (var inline in paragraph.Inlines.OfType<Inline>())
                {
                    if (inline is not null)
                    {
                        yield return inline;
                    }
                }

                yield break;

            case Span span:
                foreach (var inline in span.Inlines.OfType<Inline>())
                {
                    if (inline is not null)
                    {
                        yield return inline;
                    }
                }

                yield break;
        }
    }

    public static ScrollViewer FindScrollViewer(this DependencyObject root)
    {
        if (root is null)
        {
            return null;
        }

        var queue = new Queue<DependencyObject>();
        queue.Enqueue(root);

        while (queue.Count > 0)
        {
            var current = queue.Dequeue();

            // Because the root is tested first, a root that is itself a ScrollViewer is returned.
            // Otherwise the search returns the shallowest ScrollViewer it finds, working level by
            // level.
            if (current is ScrollViewer sv)
            {
                return sv;
            }

            foreach (var child in GetSafeChildren(current))
            {
                queue.Enqueue(child);
            }
        }

        return null;
    }

    public static T GetChildOfType<T>(this DependencyObject depObj) where T : DependencyObject
    {
        return GetChildOfType<T>(depObj, (Func<T, bool>)(_ => true));
    }

    public static T GetChildOfType<T>(this DependencyObject depObj,
        Func<T, bool> predicate) where T : DependencyObject
    {
        if (depObj is null)
        {
            return null;
        }

        // A null predicate accepts every node of type T, the same as the one-argument overload.
        if (predicate is null)
        {
            predicate = _ => true;
        }

        var queue = new Queue<DependencyObject>();
        queue.Enqueue(depObj);

        while (queue.Count > 0)
        {
            var current = queue.Dequeue();

            if (current is T typed && predicate(typed))
            {
                return typed;
            }

            foreach (var child in GetSafeChildren(current))
            {
                queue.Enqueue(child);
            }
        }

        return null;
    }

    public static T GetParentOfType<T>(this DependencyObject child) where T : DependencyObject
    {
        // The search begins at the parent, so the child itself is never returned even if it is a
        // T. A null child gives null at once.
        var current = GetSafeParent(child);

        while (current != null)
        {
            if (current is T typed)
            {
                return typed;
            }

            current = GetSafeParent(current);
        }

        return null;
    }

    public static T FindChildByName<T>(this DependencyObject parent,
        string childName) where T : FrameworkElement
    {
        if (parent is null || string.IsNullOrEmpty(childName))
        {
            return null;
        }

        var queue = new Queue<DependencyObject>();
        queue.Enqueue(parent);

        while (queue.Count > 0)
        {
            var current = queue.Dequeue();

            // Name must match exactly, using ordinal case-sensitive comparison, and the element
            // must also be a T.
            if (current is T typed && typed.Name == childName)
            {
                return typed;
            }

            foreach (var child in GetSafeChildren(current))
            {
                queue.Enqueue(child);
            }
        }

        return null;
    }
}
