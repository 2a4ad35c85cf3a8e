/*
 * Base for bindable objects. Set stores a new value and raises PropertyChanged with the caller's
 * property name, but only when the default equality comparer reports a change, and it returns
 * whether one happened.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;

namespace LorreMex
{
    /// <summary>WPF 바인딩용 PropertyChanged 구현 기반 클래스.</summary>
    public abstract class ObservableObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;
        protected bool Set<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(name);
            return true;
        }
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
