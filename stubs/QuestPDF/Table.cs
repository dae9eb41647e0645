// Stand-in for QuestPDF: the table calls (columns, header, cells, spans) of QuestPDF.Fluent.
using QuestPDF.Elements;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent
{
    public interface ITableCellContainer : IContainer
    {
    }

    public class TableDescriptor
    {
        internal TableElement Element { get; } = new();

        public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler)
            => handler(new TableColumnsDefinitionDescriptor(Element));

        public void Header(Action<TableCellDescriptor> handler) => handler(new TableCellDescriptor(Element.Header));

        public void Footer(Action<TableCellDescriptor> handler) => handler(new TableCellDescriptor(Element.Footer));

        public ITableCellContainer Cell() => new TableCellDescriptor(Element.Body).Cell();
    }

    public class TableColumnsDefinitionDescriptor
    {
        private readonly TableElement _table;

        internal TableColumnsDefinitionDescriptor(TableElement table) => _table = table;

        public void RelativeColumn(float size = 1) => _table.Columns.Add((true, size));

        public void ConstantColumn(float size, Unit unit = Unit.Point) => _table.Columns.Add((false, size.ToPoints(unit)));
    }

    public class TableCellDescriptor
    {
        private readonly List<TableCellElement> _cells;

        internal TableCellDescriptor(List<TableCellElement> cells) => _cells = cells;

        public ITableCellContainer Cell()
        {
            var cell = new TableCellElement();
            _cells.Add(cell);
            return cell;
        }
    }

    public static class TableCellExtensions
    {
        private static TableCellElement Of(ITableCellContainer container) => (TableCellElement)container;

        public static ITableCellContainer ColumnSpan(this ITableCellContainer container, uint value)
        {
            Of(container).ColumnSpan = (int)Math.Max(1, value);
            return container;
        }

        public static ITableCellContainer RowSpan(this ITableCellContainer container, uint value)
        {
            Of(container).RowSpan = (int)Math.Max(1, value);
            return container;
        }

        public static ITableCellContainer Row(this ITableCellContainer container, uint value)
        {
            Of(container).Row = (int)value;
            return container;
        }

        public static ITableCellContainer Column(this ITableCellContainer container, uint value)
        {
            Of(container).Column = (int)value;
            return container;
        }
    }
}
