// Replaces the maker's Sofa.Core library: a modal progress window running a job on a worker thread.
using System;
using System.Collections.ObjectModel;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Sofa.Core.Localization;
using Sofa.Core.Logging;

namespace Sofa.Core.UI
{
    public static class JobRunner
    {
        /// <summary>Shows a modal JobWindow running <paramref name="work"/> on a worker thread; returns when it closes.</summary>
        public static void Run(string title, Action<JobContext> work, bool closeWhenDone, IntPtr owner)
        {
            new JobWindow(title, work, closeWhenDone).ShowDialogOwned(owner);
        }
    }

    /// <summary>The job's side of the window: progress, step texts and result rows, marshalled to the UI thread.</summary>
    public sealed class JobContext
    {
        private readonly JobWindow _w;
        private volatile bool _cancel;
        private int _total;
        private string _stepName;

        internal JobContext(JobWindow window) { _w = window; }

        internal void Cancel() { _cancel = true; }

        /// <summary>Throws OperationCanceledException once the user has cancelled.</summary>
        public void Check() { if (_cancel) throw new OperationCanceledException(); }

        public int Total { get => _total; set { _total = value; Ui(() => _w.Progress(_total, Done)); } }

        public int Done { get; private set; }

        /// <summary>One more unit done; <paramref name="current"/> (if any) becomes the current text.</summary>
        public void Step(string current)
        {
            int done = ++Done, total = _total;
            Ui(() => _w.Progress(total, done));
            if (current != null) SetCurrent(current);
        }

        public void SetCurrent(string text) { Ui(() => _w.Current.Text = text ?? ""); }

        public string StepName { get => _stepName; set { _stepName = value; Ui(() => _w.StepText.Text = value ?? ""); } }

        public void Add(ResultStatus status, string item, string message)
        {
            Ui(() => _w.Rows.Add(new JobRow { Status = status, Item = item, Message = message }));
        }

        private void Ui(Action a) { _w.Dispatcher.BeginInvoke(a); }
    }

    /// <summary>One row of the result list.</summary>
    public sealed class JobRow
    {
        public ResultStatus Status { get; set; }
        public string Item { get; set; }
        public string Message { get; set; }
    }

    /// <summary>Title, step name, progress bar, current text, result list and a Cancel / Close button.</summary>
    public sealed class JobWindow : SofaWindow
    {
        internal readonly ObservableCollection<JobRow> Rows = new ObservableCollection<JobRow>();
        internal readonly TextBlock StepText = new TextBlock { FontWeight = FontWeights.SemiBold };
        internal readonly TextBlock Current = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 4, 0, 8) };
        private readonly ProgressBar _bar = new ProgressBar { Height = 18, IsIndeterminate = true, Margin = new Thickness(0, 6, 0, 0) };
        private readonly Button _button = new Button { Padding = new Thickness(14, 4, 14, 4), HorizontalAlignment = HorizontalAlignment.Right };
        private readonly JobContext _ctx;
        private bool _running = true;

        internal JobWindow(string title, Action<JobContext> work, bool closeWhenDone)
        {
            _ctx = new JobContext(this);
            Title = title;
            Width = 820;
            Height = 560;
            _button.Content = L.T("Common.Cancel");
            _button.Click += (s, e) => { if (_running) RequestCancel(); else Close(); };
            Closing += (s, e) => { if (_running) { e.Cancel = true; RequestCancel(); } };

            var grid = new GridView();
            foreach (var (head, path, width) in new[] { ("Common.Status", "Status", 80.0), ("Common.Item", "Item", 220.0), ("Common.Message", "Message", 460.0) })
                grid.Columns.Add(new GridViewColumn { Header = L.T(head), DisplayMemberBinding = new System.Windows.Data.Binding(path), Width = width });
            var list = new ListView { View = grid, ItemsSource = Rows, Margin = new Thickness(0, 0, 0, 10) };

            var root = new DockPanel { Margin = new Thickness(16) };
            var top = new StackPanel { Children = { new TextBlock { Text = title, Style = (Style)Theme["SectionHeader"], Margin = new Thickness(0) }, StepText, _bar, Current } };
            DockPanel.SetDock(top, Dock.Top);
            DockPanel.SetDock(_button, Dock.Bottom);
            root.Children.Add(top);
            root.Children.Add(_button);
            root.Children.Add(list);
            Content = root;

            Loaded += (s, e) =>
            {
                var t = new Thread(() =>
                {
                    bool failed = false;
                    try { work(_ctx); }
                    catch (OperationCanceledException) { _ctx.Add(ResultStatus.Skipped, title, L.T("Common.Cancelled")); }
                    catch (Exception ex) { failed = true; Log.Error(title, ex); _ctx.Add(ResultStatus.Error, title, ex.Message); }
                    Dispatcher.BeginInvoke(new Action(() => Finish(closeWhenDone && !failed)));
                }) { IsBackground = true, Name = "Job: " + title };
                t.SetApartmentState(ApartmentState.STA);
                t.Start();
            };
        }

        internal void Progress(int total, int done)
        {
            _bar.IsIndeterminate = total <= 0;
            if (total > 0) { _bar.Maximum = total; _bar.Value = Math.Min(done, total); }
        }

        private void RequestCancel()
        {
            _ctx.Cancel();
            _button.IsEnabled = false;
            Current.Text = L.T("Common.Cancelling");
        }

        private void Finish(bool close)
        {
            _running = false;
            if (_bar.IsIndeterminate) { _bar.IsIndeterminate = false; _bar.Value = _bar.Maximum; }
            Current.Text = L.T("Common.Done");
            _button.Content = L.T("Common.Close");
            _button.IsEnabled = true;
            if (close) Close();
        }
    }
}
