// Stand-in for the host platform's note-print engine (Kingdee.BOS.NotePrinting.ReportOne.Common.Data): a field bound to a print object; Name is the form's field key, with a property after a dot. Not the host's code; it only lets the library run here.
namespace Kingdee.BOS.NotePrinting.ReportOne.Common.Data
{
    public class Field
    {
        public Field(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    public class BindField
    {
        private Field _field;

        public Field GetField() => _field;
        public void SetField(Field field) => _field = field;
    }
}
