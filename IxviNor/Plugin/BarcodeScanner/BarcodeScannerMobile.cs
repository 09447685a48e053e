/*
 * A ContentView that wraps a ZXing scanner view together with labels and cancel and flash buttons.
 * Its bindable properties carry the scanning options and the display texts. The constructor binds
 * each label's and button's Text to the matching property, so setting a property updates the UI.
 * Replacing Options applies defaults and pushes them into the inner scanner view. Cancel hides the
 * control and raises CancelButtonClicked, and a list of weak references tracks subscribers without
 * keeping them alive.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Xamarin.Forms;

namespace Plugin.BarcodeScanner
{
	[DesignTimeVisibleAttribute(false)]
	public partial class BarcodeScannerMobile : ContentView
	{
        #region Public props

        /// <summary>
        /// No default value is given, so Options is null until it is set. Cancel and
        /// OnOptionsChanged both read it.
        /// </summary>
        public static readonly BindableProperty OptionsProperty = BindableProperty.Create(nameof(Options), typeof(MobileBarcodeScanningOptions), typeof(BarcodeScannerMobile), propertyChanged: OnOptionsChanged);

		public MobileBarcodeScanningOptions Options
		{
			get => (MobileBarcodeScanningOptions)GetValue(OptionsProperty);
			set => SetValue(OptionsProperty, value);
		}

		/// <summary>
		/// Unlike the label texts, FlashButtonText and CancelButtonText have no default, so those
		/// buttons show no text until they are set.
		/// </summary>
		public static readonly BindableProperty FlashButtonTextProperty = BindableProperty.Create(nameof(FlashButtonText), typeof(string), typeof(BarcodeScannerMobile));

		public string FlashButtonText
		{
			get => (string)GetValue(FlashButtonTextProperty);
			set => SetValue(FlashButtonTextProperty, value);
		}

		public static readonly BindableProperty AnalyzingOptionsTextProperty = BindableProperty.Create(nameof(AnalyzingOptionsText), typeof(string), typeof(BarcodeScannerMobile), "Analyzing Options");

		public string AnalyzingOptionsText
		{
			get => (string)GetValue(AnalyzingOptionsTextProperty);
			set => SetValue(AnalyzingOptionsTextProperty, value);
		}


		public static readonly BindableProperty TopTextProperty = BindableProperty.Create(nameof(TopText), typeof(string), typeof(BarcodeScannerMobile), "Scan Code");

		public string TopText
		{
			get => (string)GetValue(TopTextProperty);
			set => SetValue(TopTextProperty, value);
		}


		public static readonly BindableProperty BottomTextProperty = BindableProperty.Create(nameof(BottomText), typeof(string), typeof(BarcodeScannerMobile), "Align the barcode within the frame to scan");

		public string BottomText
		{
			get => (string)GetValue(BottomTextProperty);
			set => SetValue(BottomTextProperty, value);
		}

		public static readonly BindableProperty CancelButtonTextProperty = BindableProperty.Create(nameof(CancelButtonText), typeof(string), typeof(BarcodeScannerMobile));

		public string CancelButtonText
		{
			get => (string)GetValue(CancelButtonTextProperty);
			set => SetValue(CancelButtonTextProperty, value);
		}

		#endregion

		public BarcodeScannerMobile()
		{
            InitializeComponent();

			// `source: this` binds to this control's own properties, whatever its BindingContext
			// is.
			AnalyzingOptionsLabel.SetBinding(Label.TextProperty, nameof(AnalyzingOptionsText), source: this);
			TopLabel.SetBinding(Label.TextProperty, nameof(TopText), source: this);
			BottomLabel.SetBinding(Label.TextProperty, nameof(BottomText), source: this);
			CancelButton.SetBinding(Button.TextProperty, nameof(CancelButtonText), source: this);
			FlashButton.SetBinding(Button.TextProperty, nameof(FlashButtonText), source: this);

			ApplyTestShadows();
		}


		#region Logic
		const uint ANIMATION_LENGTH = 250;

        public event EventHandler CancelButtonClicked;

		public void Cancel()
		{
			this.Hide(() => Options.InitialDelayBeforeAnalyzing);
			// The null-conditional call makes a cancel with no handlers a no-op.
			this.CancelButtonClicked?.Invoke(this, EventArgs.Empty);
		}

		List<WeakReference> lstWeakRefSubscriber = new List<WeakReference>();

		private static void OnOptionsChanged(BindableObject bindable, object oldValue, object newValue)
		{
			var scanner = (BarcodeScannerMobile)bindable;
			// Analysis is switched off while the options object is swapped, then switched on. It
			// ends up on even if it was off before the change.
			scanner.Options.ApplyDefaults();
			scanner.ZxingScannerView.IsAnalyzing = false;
            scanner.ZxingScannerView.Options = scanner.Options;
			scanner.ZxingScannerView.IsAnalyzing = true;
		}

		public void SubscribeAsWeak(object o) => lstWeakRefSubscriber.Add(new WeakReference(o));

		/// <summary>
		/// Only the first entry whose Target is the same reference is removed. The early return
		/// also stops the enumeration right after the list is modified. Passing null removes the
		/// first reference whose target has been collected.
		/// </summary>
		public void RemoveWeakSubscriber(object o)
		{
			lock (lstWeakRefSubscriber)
			{
				foreach (var item in lstWeakRefSubscriber)
					if (item.Target == o)
					{
						lstWeakRefSubscriber.Remove(item);
						return;
					}
			}
		}


        #endregion
    }

}
