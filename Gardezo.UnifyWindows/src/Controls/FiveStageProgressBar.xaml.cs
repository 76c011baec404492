/*
 * Draws a five-step progress indicator whose only driving input is SelectedIndex. Each time
 * SelectedIndex changes, OnPropertyChanged compares the new index with each stage position 0 to 4
 * through GetArrowTabState, and writes the result into one of five private state properties.
 * Stages before the index become Complete, the stage at the index becomes InProgress, and later
 * stages become Incomplete. The five Stage strings are independent labels that nothing in the
 * code-behind reads. FiveStageProgressBarDesignData offers fixed sample values under the same
 * property names.
 */
using System.Windows;
using System.Windows.Controls;

namespace Gardezo.UnifyWindows.Controls
{
    public partial class FiveStageProgressBar : UserControl
    {
        /// <summary>
        /// Label text for the first stage; Stage1 to Stage4 follow the same pattern, with no
        /// default value and no change callback.
        /// </summary>
        public static readonly DependencyProperty Stage0Property = DependencyProperty.Register("Stage0", typeof(string), typeof(FiveStageProgressBar));
        public static readonly DependencyProperty Stage1Property = DependencyProperty.Register("Stage1", typeof(string), typeof(FiveStageProgressBar));
        public static readonly DependencyProperty Stage2Property = DependencyProperty.Register("Stage2", typeof(string), typeof(FiveStageProgressBar));
        public static readonly DependencyProperty Stage3Property = DependencyProperty.Register("Stage3", typeof(string), typeof(FiveStageProgressBar));
        public static readonly DependencyProperty Stage4Property = DependencyProperty.Register("Stage4", typeof(string), typeof(FiveStageProgressBar));
        /// <summary>
        /// Registered without metadata, so it starts at 0; OnPropertyChanged does not run for that
        /// default value.
        /// </summary>
        public static readonly DependencyProperty SelectedIndexProperty = DependencyProperty.Register("SelectedIndex", typeof(int), typeof(FiveStageProgressBar));

        /// <summary>
        /// Private state per stage, set only from OnPropertyChanged. The defaults (stage 0
        /// InProgress, the rest Incomplete) are what SelectedIndex 0 would produce, so the display
        /// is consistent before SelectedIndex is ever set.
        /// </summary>
        private static readonly DependencyProperty Stage0StateProperty = DependencyProperty.Register("Stage0State", typeof(ArrowTabState), typeof(FiveStageProgressBar), new PropertyMetadata(ArrowTabState.InProgress));
        private static readonly DependencyProperty Stage1StateProperty = DependencyProperty.Register("Stage1State", typeof(ArrowTabState), typeof(FiveStageProgressBar), new PropertyMetadata(ArrowTabState.Incomplete));
        private static readonly DependencyProperty Stage2StateProperty = DependencyProperty.Register("Stage2State", typeof(ArrowTabState), typeof(FiveStageProgressBar), new PropertyMetadata(ArrowTabState.Incomplete));
        private static readonly DependencyProperty Stage3StateProperty = DependencyProperty.Register("Stage3State", typeof(ArrowTabState), typeof(FiveStageProgressBar), new PropertyMetadata(ArrowTabState.Incomplete));
        private static readonly DependencyProperty Stage4StateProperty = DependencyProperty.Register("Stage4State", typeof(ArrowTabState), typeof(FiveStageProgressBar), new PropertyMetadata(ArrowTabState.Incomplete));

        public FiveStageProgressBar()
        {
            InitializeComponent();
        }

        public string Stage0 {
            get { return (string)GetValue(Stage0Property); }
            set { SetValue(Stage0Property, value); }
        }

        public string Stage1 {
            get { return (string)GetValue(Stage1Property); }
            set { SetValue(Stage1Property, value); }
        }

        public string Stage2 {
            get { return (string)GetValue(Stage2Property); }
            set { SetValue(Stage2Property, value); }
        }

        public string Stage3 {
            get { return (string)GetValue(Stage3Property); }
            set { SetValue(Stage3Property, value); }
        }

        public string Stage4 {
            get { return (string)GetValue(Stage4Property); }
            set { SetValue(Stage4Property, value); }
        }

        public int SelectedIndex {
            get { return (int)GetValue(SelectedIndexProperty); }
            set { SetValue(SelectedIndexProperty, value); }
        }

        private ArrowTabState Stage0State {
            get { return (ArrowTabState)GetValue(Stage0StateProperty); }
            set { SetValue(Stage0StateProperty, value); }
        }

        private ArrowTabState Stage1State {
            get { return (ArrowTabState)GetValue(Stage1StateProperty); }
            set { SetValue(Stage1StateProperty, value); }
        }

        private ArrowTabState Stage2State {
            get { return (ArrowTabState)GetValue(Stage2StateProperty); }
            set { SetValue(Stage2StateProperty, value); }
        }

        private ArrowTabState Stage3State {
            get { return (ArrowTabState)GetValue(Stage3StateProperty); }
            set { SetValue(Stage3StateProperty, value); }
        }

        private ArrowTabState Stage4State {
            get { return (ArrowTabState)GetValue(Stage4StateProperty); }
            set { SetValue(Stage4StateProperty, value); }
        }

        /// <summary>
        /// The base call runs first so normal dependency-property handling is kept. Only a
        /// SelectedIndex change recomputes all five states; changes to other properties fall
        /// through untouched.
        /// </summary>
        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);

            if (e.Property == SelectedIndexProperty)
            {
                int pos = (int)e.NewValue;
                Stage0State = GetArrowTabState(pos, 0);
                Stage1State = GetArrowTabState(pos, 1);
                Stage2State = GetArrowTabState(pos, 2);
                Stage3State = GetArrowTabState(pos, 3);
                Stage4State = GetArrowTabState(pos, 4);
            }
        }

        /// <summary>
        /// Compares two integers without checking range. For SelectedIndex 2, tabs 0 and 1 return
        /// Complete, tab 2 returns InProgress, and tabs 3 and 4 return Incomplete. An index of -1
        /// makes every tab Incomplete, and an index of 5 or more makes every tab Complete.
        /// </summary>
        private ArrowTabState GetArrowTabState(int selectedIndex, int tabIndex)
        {
            if (selectedIndex < tabIndex)
            {
                return ArrowTabState.Incomplete;
            }
            else if (selectedIndex > tabIndex)
            {
                return ArrowTabState.Complete;
            }
            else
                return ArrowTabState.InProgress;
        }
    }

    /// <summary>
    /// Plain read-only values with no dependency properties. SelectedIndex 3 would show stages 0 to
    /// 2 as Complete, stage 3 as InProgress and stage 4 as Incomplete.
    /// </summary>
    public class FiveStageProgressBarDesignData
    {
        public string Stage0 { get; } = "This";
        public string Stage1 { get; } = "is";
        public string Stage2 { get; } = "a";
        public string Stage3 { get; } = "test";
        public string Stage4 { get; } = "Yo!";
        public int SelectedIndex { get; } = 3;
    }
}
