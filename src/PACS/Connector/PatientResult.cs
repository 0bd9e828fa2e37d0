/*
 * Groups flat arrays of patients, studies, series and instances as one result.
 */
namespace PACS.Connector;
public record PatientResult(Patient[] Patients, Study[] Studies, Series[] Series, Instance[] Instances);
