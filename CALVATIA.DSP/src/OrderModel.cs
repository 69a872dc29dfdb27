/*
 * Maps order rows into Order entities for the EntityDbModel base, which gets a default sort of
 * newest CreatedAt first. Column ordinals are cached by name on first use. Status and Priority are
 * stored as integers and turned into enum values, and DeletedAt is the only nullable date.
 */
using CALVATIA.DSP.Entities;
using CALVATIA.ServiceModel;
using System;
using System.Collections.Generic;
using System.Data;

namespace CALVATIA.DSP
{
    public class OrderModel : CALVATIA.ServiceModel.EntityDbModel<Order, Int32>
    {
        /// <summary>
        /// Descending CreatedAt puts the most recently created orders first.
        /// </summary>
        private OrderBy[] _defaultOrderBys = new OrderBy[] { new OrderBy("CreatedAt", SortOrder.DESC) };
        /// <summary>
        /// Ordinal cache keyed by column name. It is filled on first use and reused for every later
        /// row, so the column order must stay the same across queries.
        /// </summary>
        private Dictionary<string, int> _indexies = new Dictionary<string, int>(16);

        protected OrderModel()
        { }

        public OrderModel(IDbConnection dbConnection, String prefix)
            : base(dbConnection, prefix)
        { }

        protected override OrderBy[] DefaultOrderBys
            => _defaultOrderBys;

        protected override Order ToEntity(IDataRecord record)
        {
            if (record == null) return null;

            if (!_indexies.ContainsKey("No")) _indexies.Add("No", record.GetOrdinal("No"));
            var order = new Order(record.GetInt32(_indexies["No"]));

            if (!_indexies.ContainsKey("Study")) _indexies.Add("Study", record.GetOrdinal("Study"));
            // Study and Account are read with GetString, so both must be non-NULL.
            order.Study = record.GetString(_indexies["Study"]);

            if (!_indexies.ContainsKey("Status")) _indexies.Add("Status", record.GetOrdinal("Status"));
            // The nullable int is cast to the nullable enum, and ?? default turns NULL into the
            // enum's zero value. A stored 2 becomes (TeleradiologyStatus)2 whether or not the enum
            // names that value, because C# allows any int cast.
            order.Status = (Entities.TeleradiologyStatus?)(((IDataRecord)record).GetValueOrDefault<Int32?>(_indexies["Status"])) ?? default;

            if (!_indexies.ContainsKey("Priority")) _indexies.Add("Priority", record.GetOrdinal("Priority"));
            // Same conversion as Status: NULL gives the zero value of TeleradiologyPriority.
            order.Priority = (Entities.TeleradiologyPriority?)(((IDataRecord)record).GetValueOrDefault<Int32?>(_indexies["Priority"])) ?? default;

            if (!_indexies.ContainsKey("PatientInformation")) _indexies.Add("PatientInformation", record.GetOrdinal("PatientInformation"));
            order.PatientInformation = ((IDataRecord)record).GetValueOrDefault<String>(_indexies["PatientInformation"]);

            if (!_indexies.ContainsKey("StudyInformation")) _indexies.Add("StudyInformation", record.GetOrdinal("StudyInformation"));
            order.StudyInformation = ((IDataRecord)record).GetValueOrDefault<String>(_indexies["StudyInformation"]);

            if (!_indexies.ContainsKey("BodyParts")) _indexies.Add("BodyParts", record.GetOrdinal("BodyParts"));
            order.BodyParts = ((IDataRecord)record).GetValueOrDefault<String>(_indexies["BodyParts"]);

            if (!_indexies.ContainsKey("Account")) _indexies.Add("Account", record.GetOrdinal("Account"));
            order.Account = record.GetString(_indexies["Account"]);

            if (!_indexies.ContainsKey("CreatedAt")) _indexies.Add("CreatedAt", record.GetOrdinal("CreatedAt"));
            order.CreatedAt = (record.GetDateTime(_indexies["CreatedAt"])).ToKindUtc();

            if (!_indexies.ContainsKey("DeletedAt")) _indexies.Add("DeletedAt", record.GetOrdinal("DeletedAt"));
            // Stays null when no date is returned, and only a present date is converted with
            // ToKindUtc.
            order.DeletedAt = (((IDataRecord)record).GetValueOrDefault<DateTime?>(_indexies["DeletedAt"]))?.ToKindUtc();

            return order;
        }
    }
}
