/*
 * Holds one variable's fields as display text, filled and refreshed by
 * VariableEditorViewModel.UpsertVariable. Only DefaultValue and Value raise change notifications;
 * the other setters raise none.
 */
using BRAVANIA.UI.Foundation.Mvvm;

namespace Plugin.Platform.Variable.ViewModels
{
    public class VariableViewModel : ObservableObject
    {
        public string Path { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public string Type { get; set; } = "String";
        private string _defaultValue = string.Empty;
        private string _value = string.Empty;
        public bool IsSystem { get; set; }
        public string Description { get; set; } = string.Empty;
        public string Source { get; set; } = string.Empty;
        public string Access { get; set; } = string.Empty;

        public string DefaultValue
        {
            get => _defaultValue;
            set => SetProperty(ref _defaultValue, value);
        }

        public string Value
        {
            get => _value;
            set => SetProperty(ref _value, value);
        }

        public bool IsReadOnly { get; set; }

        /// <summary>
        /// A negative Order places the row last in SortVariables; ApplyVariableOrder renumbers rows
        /// from zero.
        /// </summary>
        public int Order { get; set; }
    }
}
