using System.Collections;

namespace Devart.Common
{
    // Узел запроса
	internal class SelectStatementNode
	{
		// Этот флаг означает, что необходимоподсчитать и сконструировать по новой, чтобы записать StartPosition и EndPosition.
        private bool _isModified;

        // Метод задает состояние, когда надо учесть какие - либо изменения в последовательности узлов поиска/замены
		internal void MarkChanged()
		{
			// Forces the node to be rendered again on its next output instead of keeping the
			// source text.
			_isModified = true;
		}
        // Метод задает состояние, когда надо игнорировать изменения
		internal void ClearChanged()
		{
			_isModified = false;
		}
        // Метод корректирует границы нахождения этого узла в поисковом потоке для замены в последовательности узлов, тогда
        // как оригинальный поисковый поток остался неизменным
		internal void Shift(int offset)
		{
			// A position of -1 means unset and is never shifted.
			if (StartPosition != -1)
				StartPosition += offset;
			if (EndPosition != -1)
				EndPosition += offset;
		}
        // Метод для генерации запроса из узлов
		internal virtual string Render(string builder)
		{
			return ToString();
		}

        // Длина этого узла в поисковом потоке
		internal int Length
		{
			get
			{
				// Bound, unchanged nodes with an end measure their source span; a marker or any
				// other node measures its rendered text.
				if (Current && !Marker)
					return EndPosition - StartPosition + 1;
				else
					return ToString().Length;
			}
		}

        // Состояние, когда все ограничения установлены, что не надо ничего пересчитывать и редактировать
		internal bool Current
		{
			get
			{
				return !_isModified && Binded;
			}
		}

        // Состояние, когда определены границы в поисковом потоке, для использования тогда, когда мы выполняем только замену
		internal bool Binded
		{
			get
			{
				// A node is bound once it has a start position in the source text.
				return StartPosition != -1;
			}
		}

        // Состояние, когда этот узел является меткой
		internal bool Marker
		{
			get
			{
				// A start position with no end marks an insertion point rather than a span.
				return StartPosition != -1 && EndPosition == -1;
			}
		}
		#region Fields

		/// <summary>
		/// Начальная позиция в строке, из которой был получен запрос
		/// </summary>
		internal int StartPosition = -1;
		
		/// <summary>
		/// Конечная позиция в строке, из которой был получен запрос
		/// </summary>
		internal int EndPosition = -1;
	
		#endregion
	}

	// Последовательность узлов
	internal sealed class SelectStatementCollection
	{
		#region Fields

        // Префикс строки запроса
		private string _sqlPrefix;
		public string SqlPrefix
		{
			get { return _sqlPrefix; }
		}

        // Для сборки запроса из узлов
		private readonly IList list;
        public IList List
        {
			get { return this.list; }
		}

		private readonly ArrayList removedList = new ArrayList();
        public IList Removed
        {
            get { return this.removedList; }
		}

		private readonly SelectStatementNode mark = new SelectStatementNode();
        public SelectStatementNode Node
        {
            get { return this.mark; }
		}
		#endregion

		#region Constructors

		/// <summary>
		/// Конструктор
		/// </summary>
		/// <param name="collection">
		/// Список узлов запроса.
		/// </param>
		/// <param name="sqlPrefix">
		/// Префикс запроса.
		/// </param>
		public SelectStatementCollection(IList collection, string sqlPrefix)
		{
			list = collection;

			_sqlPrefix = sqlPrefix;
		}

		#endregion

		#region Methods
        public void ResetSqlPrefix()
        {
            _sqlPrefix = string.Empty;
		}

		/// <summary>
		/// Создает узел между текущим и следующим подходящим элементом
		/// чтобы потом вставить текст в указаную позицию.
		/// </summary>
		/// <param name="index">
		/// Индекс текущего элемента
		/// </param>
        public void AddDeleted(int index)
        {
			// Unbound nodes have no source text, so nothing is recorded.
			if (!((SelectStatementNode)this.list[index]).Binded)
				return;

			SelectStatementNode node = new SelectStatementNode();

			int forwardNextCorrect = -1, backNextCorrect = -1;
			for (int i = index + 1; i < list.Count; i++)
			{
				if (((SelectStatementNode)this.list[i]).Binded)
				{
					forwardNextCorrect = i;
					break;
				}
			}

			for (int i = index - 1; i > -1; i--)
			{
				if (((SelectStatementNode)this.list[i]).Binded)
				{
					backNextCorrect = i;
					break;
				}
			}

			// Prefers the span up to the next bound node, so the deleted text takes its trailing
			// separator with it.
			if (forwardNextCorrect != -1)
			{
				node.StartPosition = ((SelectStatementNode)this.list[index]).StartPosition;
				node.EndPosition = ((SelectStatementNode)this.list[forwardNextCorrect]).StartPosition;
			}
			else if (backNextCorrect != -1)
			{
				// With only earlier bound nodes, the span starts after the previous node and so
				// takes the leading separator.
				node.StartPosition = ((SelectStatementNode)this.list[backNextCorrect]).EndPosition + 1;
				node.EndPosition = ((SelectStatementNode)this.list[index]).EndPosition + 1;
			}
			else
			{
				// A lone bound node records only its own span plus one character.
				node.StartPosition = ((SelectStatementNode)this.list[index]).StartPosition;
				node.EndPosition = ((SelectStatementNode)this.list[index]).EndPosition + 1;
			}

			removedList.Add(node);
		}

		#endregion
	}
}
