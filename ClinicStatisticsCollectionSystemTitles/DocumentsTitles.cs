/*
 * Groups shared read-only templates for daily simple counters about documents: reports sent,
 * documents formed (also split by kind of visit), and primary documents issued. Every template
 * here passes the same counter type, day period, 1 and two true flags. Only the label tells them
 * apart, so a new field of this kind needs just a new distinct label.
 */
using StatisticsCollectionSystemClient;

namespace ClinicStatisticsCollectionSystemTitles
{
    public static class DocumentsTitles
    {
        public static readonly CounterRequestTemplate ReportsSended = new CounterRequestTemplate("Отчетов отправлено.", TypeCounter.SimpleCounter, Period.Day, 1, true, true);

        /// <summary>
        /// The four fields after this one repeat its settings. Each narrows the label to one kind:
        /// doctor visits, doctor visits within medical commissions, medical inspections, and
        /// medical commissions.
        /// </summary>
        public static readonly CounterRequestTemplate CountOfFormedDocuments = new CounterRequestTemplate("Количество сформированных документов.", TypeCounter.SimpleCounter, Period.Day,
            1, true, true);

        public static readonly CounterRequestTemplate CountOfFormedDocuments_Reception = new CounterRequestTemplate("Количество сформированных документов приема врачей.", 
            TypeCounter.SimpleCounter, Period.Day, 1, true, true);

        public static readonly CounterRequestTemplate CountOfFormedDocuments_ReceptionComission = new CounterRequestTemplate("Количество сформированных документов приема врачей в рамках медкомиссий.", 
            TypeCounter.SimpleCounter, Period.Day, 1, true, true);

        public static readonly CounterRequestTemplate CountOfFormedDocuments_MedInspection = new CounterRequestTemplate("Количество сформированных документов медосмотра.", 
            TypeCounter.SimpleCounter, Period.Day, 1, true, true);

        public static readonly CounterRequestTemplate CountOfFormedDocuments_MedComission = new CounterRequestTemplate("Количество сформированных документов медкомиссий.", 
            TypeCounter.SimpleCounter, Period.Day, 1, true, true);

        /// <summary>
        /// Counts issued primary documents under its own label, apart from the formed-document
        /// counters above.
        /// </summary>
        public static readonly CounterRequestTemplate CountOfIssuedPrimaryDocuments = new CounterRequestTemplate("Общее количество оформленных первичных документов.", 
            TypeCounter.SimpleCounter, Period.Day, 1, true, true);
    }
}
