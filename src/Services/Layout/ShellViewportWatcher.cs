/*
 * Forwards size changes of an element's window content to a callback, subscribed to at most one
 * content element at a time. Attach may be called repeatedly: for the same content it does
 * nothing, otherwise it moves the subscription. Detach removes it.
 */
using System.Windows;
using System.Windows.Controls;
using System;
namespace ZenbeTro.Services.Layout;
internal sealed class ShellViewportWatcher
{
	private readonly Action _onClientSizeChanged;

	private FrameworkElement? _content;

	public ShellViewportWatcher(Action onClientSizeChanged)
	{
		_onClientSizeChanged = onClientSizeChanged ?? throw new ArgumentNullException(nameof(onClientSizeChanged));
	}

	public void Attach(DependencyObject element)
	{
		// With no window yet, or non-element content, content is null and Attach only detaches.
		var content = (Window.GetWindow(element) as ContentControl)?.Content as FrameworkElement;
		if (ReferenceEquals(content, _content)) return;
		Detach();
		_content = content;
		if (_content != null) _content.SizeChanged += OnContentSizeChanged;
	}

	public void Detach()
	{
		if (_content == null) return;
		_content.SizeChanged -= OnContentSizeChanged;
		_content = null;
	}

	private void OnContentSizeChanged(object sender, SizeChangedEventArgs e)
	{
		_onClientSizeChanged();
	}
}
