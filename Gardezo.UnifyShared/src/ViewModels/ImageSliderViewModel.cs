/*
 * Drives a step-through image slider. It holds an index into a copied list of resource ids, a row
 * of dots that marks the current step, and Next/Skip commands. Setting Index clamps the value,
 * notifies ResourceId and recomputes Skip visibility and the Next text. Each DotViewModel listens
 * to the slider's PropertyChanged and sets its opacity from Index. On the last step Next runs
 * Skip, which only raises CloseRequest for the owner to handle.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Gardezo.Platform;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Gardezo.UnifyShared.ViewModels
{
    [Preserve(AllMembers = true)]
    public class ImageSliderViewModel : ViewModelBase
    {
        public event EventHandler CloseRequest;

        List<string> m_resourceIds;

        string m_title;
        int m_index = 0;

        List<DotViewModel> m_dots;
        RelayCommand m_relayCommand;
        RelayCommand m_skipCommand;

        string m_nextCommandText;
        bool m_skipButtonVisible = true;

        public ImageSliderViewModel(List<string> resourceIds)
        {
            // At least one id is required, because ResourceId indexes the list and the Index clamp
            // uses Count - 1.
            if (resourceIds == null || resourceIds.Count == 0)
            {
                throw new ArgumentException();
            }

            // A copy, so later changes to the caller's list cannot shift the slides.
            m_resourceIds = new List<string>(resourceIds);

            // One dot per id; each dot reads Index and subscribes to this view model as it is
            // built.
            m_dots = Enumerable.Range(0, m_resourceIds.Count).Select(i => new DotViewModel(i, this)).ToList();

            // Sets the initial button state; with a single id Skip is hidden and Next reads Done.
            UpdateButtons();
        }

        public string Title
        {
            get { return m_title; }
            set { Set(ref m_title, value); }
        }

        public List<DotViewModel> Dots { get { return m_dots; } }
        
        public string ResourceId
        {
            get { return m_resourceIds[m_index]; }
        }

        public int Index
        {
            get { return m_index; }
            set
            {
                // Clamped into 0..Count-1: with 3 ids, setting 5 stores 2 and setting -1 stores 0.
                // The follow-up updates run only if the stored value actually changed.
                if (Set(ref m_index, Math.Max(0, Math.Min(value, m_resourceIds.Count - 1))))
                {
                    RaisePropertyChanged("ResourceId");
                    UpdateButtons();
                }
            }
        }

        void UpdateButtons()
        {
            // Skip shows on every step but the last.
            SkipButtonVisible = m_index < m_resourceIds.Count - 1;
            NextCommandText = SkipButtonVisible ? "Next" : "Done";
        }

        public bool SkipButtonVisible
        {
            get { return m_skipButtonVisible; }
            set { Set(ref m_skipButtonVisible, value); }
        }

        public RelayCommand NextCommand
        {
            get
            {
                return m_relayCommand ?? (m_relayCommand = new RelayCommand(() =>
                {
                    // On the last step Next behaves as Skip.
                    if (Index < m_resourceIds.Count - 1)
                    {
                        Index++;
                    }
                    else
                    {
                        SkipCommand.Execute(null);
                    }
                }));
            }
        }

        public string NextCommandText
        {
            get { return m_nextCommandText; }
            set { Set(ref m_nextCommandText, value); }
        }

        public RelayCommand SkipCommand
        {
            get
            {
                return m_skipCommand ?? (m_skipCommand = new RelayCommand(() =>
                {
                    // Close
                    CloseRequest?.Invoke(this, EventArgs.Empty);
                }));
            }
        }
    }

    [Preserve(AllMembers = true)]
    public class DotViewModel : ViewModelBase
    {
        ImageSliderViewModel m_vm;
        int m_index;
        double m_opacity = 0.5;

        public DotViewModel(int index, ImageSliderViewModel vm)
        {
            m_index = index;
            m_vm = vm;

            m_vm.PropertyChanged += (s, e) =>
            {
                // A null name means all properties changed.
                if (e.PropertyName == null || e.PropertyName == "Index")
                {
                    UpdateOpacity();
                }
            };

            UpdateOpacity();
        }

        public int Index { get { return m_index; } }

        public double Opacity
        {
            get { return m_opacity; }
            set { Set(ref m_opacity, value); }
        }

        void UpdateOpacity()
        {
            // The current dot is fully opaque and every other dot is at half opacity.
            Opacity = m_vm.Index == m_index ? 1.0 : 0.5;
        }
    }
}
