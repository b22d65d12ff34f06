using OfficeOpenXml;
using OfficeOpenXml.Style;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Linq.Expressions;

namespace LanriZa.Reports
{
	/// <summary>
	/// Writes a single worksheet: a header row from the column expressions, then one row per
	/// entity, with bold and column width set per cell.
	/// </summary>
	public partial class ExcelProcessorReport
	{
		public MemoryStream ExportScientist<T, TResult>(IEnumerable<T> list,
			params Expression<Func<T, TResult>>[] expr)
		{
			// Cells computed from the row are evaluated per row.
			if (expr.Any(IsComputed)) return ExportScientistPreview(list, expr.Cast<Expression<Func<T, Dtos.ExcelTableTupleReportDto>>>().ToArray());
			using (var package = new ExcelPackage())
			{
				//Определение заголовков и полей колонок
				List<string> headers;
				List<MemberExpression> memberExpressions;


				// Each expression's object initializer gives headers from its constant bindings
				// and columns from its member bindings, in binding order.
				this.GetHeadersAndMembers(out headers, out memberExpressions, expr);
				// Sized by header count, so the member bindings must not outnumber the header
				// bindings or the width flags index out of range.
				bool[] isFormatedMaxCols = new bool[headers.Count];

                var worksheet = package.Workbook.Worksheets.Add("GeneratedWorksheet");

                int col = 1, row = 1;
                //Записываем хидер для экселя
                col = 1;
                row = 1;
                foreach (var h in headers)
                {
                    worksheet.Cells[row, col].Value = h;
                    col++;
                }

                SetCellValues(list, memberExpressions, isFormatedMaxCols, worksheet, headers);
				// The package is disposed on leaving the using block, so its bytes are copied out
				// into a new stream first.
				return new MemoryStream(package.GetAsByteArray() as byte[]);
			}
		}

		
		/// <summary>
		/// Получение строки заголовка и полей, относящихся к столбцам
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <typeparam name="TResult"></typeparam>
		/// <param name="headers"></param>
		/// <param name="memberExpressions"></param>
		/// <param name="expressions"></param>
		private void GetHeadersAndMembers<T, TResult>(out List<string> headers, out List<MemberExpression> memberExpressions, params Expression<Func<T, TResult>>[] expressions)
		{
			headers = new List<string>();
			memberExpressions = new List<MemberExpression>();

			foreach (var expression in expressions)
			{
				// The expression body must be an object initializer; any other body leaves this
				// null and the loop throws.
				var memberInit = expression.Body as MemberInitExpression;
				foreach (dynamic exp in memberInit.Bindings)
				{
					var member = exp.Expression as MemberExpression;
					// A value-type member is wrapped in a conversion node, so its operand is
					// unwrapped to reach the member.
					var unary = exp.Expression as UnaryExpression;
					var exMember = member ?? unary?.Operand as MemberExpression;
					if (exMember == null)
					{
						// Anything that is not a member is read as a constant, and its value
						// becomes header text.
						headers.Add(exp.Expression.Value);
					}
					else
					{
						memberExpressions.Add(exMember);
					}
				}
			}
		}

		/// <summary>
		/// Заполнение данных
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="list"></param>
		/// <param name="memberExpressions"></param>
		/// <param name="isFormatedMaxCols"></param>
		/// <param name="worksheet"></param>
		/// <param name="headers"></param>
		private void SetCellValues<T>(IEnumerable<T> list, List<MemberExpression> memberExpressions,
	 bool[] isFormatedMaxCols, ExcelWorksheet worksheet, List<string> headers)
		{
			// Incremented before the first write, so data starts at row 3 and row 2 stays blank.
			int row = 2;
			//Обработка строки отчета
			foreach (var entity in list)
			{
				int col = 1;
                row++;
                bool isWriteBold = false;
                // The flag is read by name from the runtime type, so entities without this
                // property are never bolded.
                if (entity.GetType().GetProperty("BoldExcelField") != null)//выделяется строка для заявок шт по договорам
                {
                    if((bool)entity.GetType().GetProperty("BoldExcelField").GetValue(entity, null) == true)
                    {
                        isWriteBold = true;
                    }                    
                }
				foreach (var memberExpression in memberExpressions)
				{
                    //жирное выделение ячейки для заявок шт по договорам
                    if (isWriteBold == true && // если выделяем заявку шт тогда
                        entity.GetType().GetProperty("FieldToBold") != null && //и поле существует
                        (string)entity.GetType().GetProperty("FieldToBold").GetValue(entity, null) == memberExpression.Member.Name) //и совпадают с именем текущего столбца в таблице
                    {
                        worksheet.Cells[row, col].Style.Font.Bold = true;
                    }

                    
					// The value is read by member name from the entity's runtime type, not by
					// compiling the expression.
					worksheet.Cells[row, col].Value = entity.GetType().GetProperty(memberExpression.Member.Name)
						.GetValue(entity, null);
					//Если кол-во символов превышает лимит, форматируем столбец
					if (!isFormatedMaxCols[col - 1] &&
						worksheet.Cells[row, col].Value != null &&
						worksheet.Cells[row, col].Value.ToString().Length > 80)
					{
						worksheet.Column(col).Width = 80;
						worksheet.Column(col).Style.WrapText = true;
						isFormatedMaxCols[col - 1] = true;
					}

					col++;
				}
			}
			//Устанавливаем ширину колонок, в зависимости от кол-ва информации
			for (int i = 0; i <= headers.Count - 1; i++)
			{
				if (!isFormatedMaxCols[i])
				{
					worksheet.Column(i + 1).AutoFit();
				}
			}
		}

	}
}
