/*
 * Base for screen models that raise PropertyChanged, letting a setter store a value and notify in
 * one call.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace TalneRel
{
    // Aviso de mudança para os nossos modelos de tela.
    public abstract class Notificavel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Returns false and raises nothing when the values are equal by default equality.
        /// CallerMemberName fills in the calling property's name.
        /// </summary>
        protected bool Definir<T>(ref T campo, T valor, [CallerMemberName] string nome = null)
        {
            if (EqualityComparer<T>.Default.Equals(campo, valor)) return false;
            campo = valor;
            Avisar(nome);
            return true;
        }

        protected void Avisar(string nome)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nome));
    }
}
