using System;

namespace CALVATIA.DICOM3.Net.Entities
{
	/// <summary>
	/// ReceivePDUEntityEventArgs를 나타냅니다.
	/// </summary>
	/// <typeparam name="T"></typeparam>
	public class ReceivePDUEntityEventArgs<T> : EventArgs where T : PDUEntity
	{
		/// <summary>
		/// 새로운 인스턴스를 생성합니다.
		/// </summary>
		protected ReceivePDUEntityEventArgs() { }
		/// <summary>
		/// 새로운 인스턴스를 생성합니다.
		/// </summary>
		/// <param name="entity"></param>
		public ReceivePDUEntityEventArgs(T entity)
		{
			// Entity is read-only after construction.
			Entity = entity;
		}
		/// <summary>
		/// 값
		/// </summary>
		public T Entity { get; }
	}
}
