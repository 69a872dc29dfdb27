namespace CALVATIA.DSP.Entities
{
    public enum PermissionNames
    {
        /// <summary>
        /// Member names are lowercase with underscores, so their text forms can be matched as
        /// strings. Numbers must stay stable once stored. all is zero, the default.
        /// </summary>
        all = 0,
        dashboard = 1,
        admin = 2,
        list_add = 3,
        list_edit = 4,
        list_delete = 5,
        list_forward = 6,
        list_export = 7,
        list_import = 8,
        list_query = 9,
        list_share = 10,
        viewer_dicom_header = 11,
        viewer_annotation_save = 12,
        viewer_capture = 13,
        viewer_export = 14,
        report_save = 15,
        report_delete = 16,
        report_pdf = 17,
        browser = 18,
        share = 19,
        list_csv = 20,
        statistics = 21,
        list_order = 22,
        list_assign = 23,
        mwm = 24,
        subscription = 25
    }
}
