-- Database of the analyzers connector, SQL Server
create table external_devices (
    id int primary key,
    name nvarchar(255) not null,
    device_type int not null,                  -- ExternalDeviceType
    computer_name nvarchar(255) not null,      -- Environment.MachineName of the computer that runs it
    options nvarchar(max),                     -- the driver's options XML (Options.Pack())
    result_association_type_id int not null default 0
);

create table order_containers (
    id int identity primary key,               -- OrderContId
    number nvarchar(255) not null unique,      -- barcode
    device_type int not null,                  -- the device type the container is ordered for
    patient_id int not null,
    patient_sname nvarchar(255) not null,
    patient_name nvarchar(255) not null,
    patient_mname nvarchar(255),
    patient_birthdate datetime2 not null,
    patient_sex nvarchar(10) not null,         -- N'Ж' female, 'M' male
    order_date datetime2 not null,
    fill_date datetime2,
    bio_id int not null default 0,
    cont_id int not null default 0
);

create table order_container_rates (
    order_container_id int not null references order_containers (id) on delete cascade,
    rate_id int not null
);

create table order_container_products (
    order_container_id int not null references order_containers (id) on delete cascade,
    prod_id int not null
);

create table results (
    id int identity primary key,
    external_device_id int not null,
    received datetime2 not null default sysdatetime(),
    author_login nvarchar(255),
    serialized_result nvarchar(max) not null,
    identifier nvarchar(255),
    result_text nvarchar(max)
);

create table result_values (
    result_id int not null references results (id) on delete cascade,
    rate_id int not null,
    code nvarchar(255),
    value nvarchar(max)
);
