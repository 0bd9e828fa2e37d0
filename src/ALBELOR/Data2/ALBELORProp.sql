-- The property table of Database.GetProp / SetProp / UpdateProp / DeleteProp; apply it to a
-- database before using properties.
create table ALBELORProp (
    name nvarchar(255) not null primary key,
    value nvarchar(255) null,
    longvalue ntext null
);
