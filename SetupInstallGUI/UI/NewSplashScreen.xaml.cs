/*
 * Code-behind for a splash screen control: the user picks an action with a button or key, and a
 * staged animation plays until a choice is made or the window closes. In modify mode (the product
 * is already on the application list), the button texts change and the second button reports
 * Uninstall instead of Later. Every choice goes out through OnButtonClicked. StartAnimation chains
 * timed stages through delays and Completed handlers. Each stage checks the shared
 * _shouldStopAnimation flag first, and the key handler, buttons and window closing all set it.
 */
using Localization = ZalriTro.Localization;
using SetupInstallGUI.Logic;
using System;
using System.Collections.Concurrent;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace SetupInstallGUI.UI
{
    /// <summary>
    /// Interaction logic for NewSplashScreen.xaml
    /// </summary>
    public partial class NewSplashScreen : UserControl
    {
        private bool _shouldStopAnimation = false;
        /// <summary>
        /// Read only once, in the constructor, so the mode stays fixed for the life of the control.
        /// </summary>
        private readonly bool _isModifyMode = false;
        public event Action<SplashScreenButton> OnButtonClicked;

        public NewSplashScreen(Window window)
        {
            InitializeComponent();
            if (PostInstallLogic.IsDrasaTorRegisteredOnApplicationList())
                _isModifyMode = true;
            // Pending continuations after Task.Delay check this flag and return, so no new stage
            // starts on a window that is closing.
            window.Closing += (s, e) => { _shouldStopAnimation = true; };
            this.KeyUp += OnKeyUp;
            // A focusable control that takes focus on Loaded receives KeyUp without the user
            // clicking into it first.
            this.Focusable = true;
            this.Loaded += (s, e) => { this.Focus(); };
        }

        private void OnKeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Marks the key as consumed so it does not keep routing to other handlers.
                e.Handled = true;
                _shouldStopAnimation = true;
                OnButtonClicked?.Invoke(SplashScreenButton.Install);
            }

            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                _shouldStopAnimation = true;
                OnButtonClicked?.Invoke(SplashScreenButton.Later);
            }
        }

        /// <summary>
        /// Timeline: a 500 ms wait, then the second circle's 300 ms fade and move, a 300 ms pause,
        /// then the third circle and popup text for 300 ms. The label cycle starts after another
        /// 2000 ms, about 3.4 s after the call.
        /// </summary>
        public async Task StartAnimation()
        {
            //invokes the secondary circle animation, then the third circle and the popup text animation
            await Task.Delay(500);
            if (_shouldStopAnimation)
                return;
            TimeSpan animationTime = TimeSpan.FromMilliseconds(300);
            var easeInOut = new QuadraticEase { EasingMode = EasingMode.EaseInOut };
            // Animations built with only a target value start from the property's current value
            // and hold the end value afterwards.
            var circleMarginAnimation = new ThicknessAnimation(new Thickness(0, 0, 0, 0), animationTime)
            {
                EasingFunction = easeInOut
            };
            var circleAnimation = new DoubleAnimation(1, animationTime)
            {
                EasingFunction = easeInOut
            };
            // Only the opacity animation drives the next stage; the margin animation has the same
            // duration and runs alongside it.
            circleAnimation.Completed += async (s, e) =>
            {
                await Task.Delay(300);
                if (_shouldStopAnimation)
                    return;
                var thirdCircleAnimation = new DoubleAnimation(1, animationTime)
                {
                    EasingFunction = easeInOut
                };
                ThirdCircle.BeginAnimation(OpacityProperty, thirdCircleAnimation);
                var opacityAnimation = new DoubleAnimation(1, animationTime)
                {
                    EasingFunction = easeInOut
                };
                var heightAnimation = new DoubleAnimation(118, animationTime)
                {
                    EasingFunction = easeInOut
                };
                var marginAnimation = new ThicknessAnimation(new Thickness(0, 0, 0, 10), animationTime)
                {
                    EasingFunction = easeInOut
                };
                // Starts the label cycle once the popup text has grown to its full height.
                heightAnimation.Completed += async (sender, args) =>
                {
                    await Task.Delay(2000);
                    await AnimateNextLabel();
                };
                PopupText.BeginAnimation(OpacityProperty, opacityAnimation);
                PopupText.BeginAnimation(HeightProperty, heightAnimation);
                PopupText.BeginAnimation(MarginProperty, marginAnimation);
            };
            SecondCircle.BeginAnimation(OpacityProperty, circleAnimation);
            SecondCircle.BeginAnimation(MarginProperty, circleMarginAnimation);
        }

        private async Task AnimateNextLabel()
        {
            Label currentLabel = FasterLabel;
            TimeSpan animationTimeSpan = TimeSpan.FromMilliseconds(300);
            var easeInOut = new QuadraticEase { EasingMode = EasingMode.EaseInOut };
            // The flag is checked only at the top of each pass, so a stop takes effect after the
            // current 2300 ms wait ends.
            while (!_shouldStopAnimation)
            {
                Label nextLabel;
                // Cycles Faster → Securer → Smarter → Faster.
                if (currentLabel == FasterLabel)
                {
                    nextLabel = SecurerLabel;
                }
                else if (currentLabel == SecurerLabel)
                {
                    nextLabel = SmarterLabel;
                }
                else
                {
                    nextLabel = FasterLabel;
                }

                var fadeOutAnimation = new DoubleAnimation(0, animationTimeSpan)
                {
                    EasingFunction = easeInOut
                };
                var moveUpAnimation = new ThicknessAnimation(new Thickness(0, -30, 0, 0), animationTimeSpan)
                {
                    EasingFunction = easeInOut
                };
                currentLabel.BeginAnimation(OpacityProperty, fadeOutAnimation);
                currentLabel.BeginAnimation(MarginProperty, moveUpAnimation);
                var fadeInAnimation = new DoubleAnimation(1, animationTimeSpan)
                {
                    EasingFunction = easeInOut
                };
                var moveDownAnimation = new ThicknessAnimation(new Thickness(0, 4, 0, 0), animationTimeSpan)
                {
                    EasingFunction = easeInOut
                };
                // Clears the held end value of the label's earlier margin animation, a -30 top
                // margin. Without this, that held value would override the local margin set next.
                nextLabel.BeginAnimation(MarginProperty, null);
                // The label starts 50 below and slides up to a top margin of 4 while it fades in.
                nextLabel.Margin = new Thickness(0, 50, 0, 0);
                nextLabel.BeginAnimation(OpacityProperty, fadeInAnimation);
                nextLabel.BeginAnimation(MarginProperty, moveDownAnimation);
                currentLabel = nextLabel;
                // Each label rests about 2000 ms after its 300 ms transition before the next swap.
                await Task.Delay(2300);
            }
        }

        private void FirstButton_Click(object sender, RoutedEventArgs e)
        {
            _shouldStopAnimation = true;
            OnButtonClicked?.Invoke(SplashScreenButton.Install);
        }

        private void SecondButton_Click(object sender, RoutedEventArgs e)
        {
            _shouldStopAnimation = true;
            // In modify mode this button reports Uninstall; otherwise it reports Later.
            OnButtonClicked?.Invoke(_isModifyMode ? SplashScreenButton.Uninstall : SplashScreenButton.Later);
        }

        private void FirstButtonText_Loaded(object sender, RoutedEventArgs e)
        {
            // Outside modify mode the text set in the markup is kept.
            if (_isModifyMode && sender is System.Windows.Controls.TextBlock textBlock)
            {
                textBlock.Text = Localization.SplashScreen_Reinstall;
            }
        }

        private void SecondButtonText_Loaded(object sender, RoutedEventArgs e)
        {
            if (_isModifyMode && sender is System.Windows.Controls.TextBlock textBlock)
            {
                textBlock.Text = Localization.SplashScreen_Uninstall;
            }
        }

        private void InstallationHelplink_Click(object sender, RoutedEventArgs e)
        {
            Utils.OpenCommandOptionsDetailsLink();
        }
    }
}
