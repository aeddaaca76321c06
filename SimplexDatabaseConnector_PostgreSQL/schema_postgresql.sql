-- Database of the analyzers connector, PostgreSQL
create table external_devices (
    id integer primary key,
    name text not null,
    device_type integer not null,              -- ExternalDeviceType
    computer_name text not null,               -- Environment.MachineName of the computer that runs it
    options text,                              -- the driver's options XML (Options.Pack())
    result_association_type_id integer not null default 0
);

create table order_containers (
    id serial primary key,                     -- OrderContId
    number text not null unique,               -- barcode
    device_type integer not null,              -- the device type the container is ordered for
    patient_id integer not null,
    patient_sname text not null,
    patient_name text not null,
    patient_mname text,
    patient_birthdate timestamp not null,
    patient_sex text not null,                 -- 'Ж' female, 'M' male
    order_date timestamp not null,
    fill_date timestamp,
    bio_id integer not null default 0,
    cont_id integer not null default 0
);

create table order_container_rates (
    order_container_id integer not null references order_containers (id) on delete cascade,
    rate_id integer not null
);

create table order_container_products (
    order_container_id integer not null references order_containers (id) on delete cascade,
    prod_id integer not null
);

create table results (
    id serial primary key,
    external_device_id integer not null,
    received timestamp not null default now(),
    author_login text,
    serialized_result text not null,
    identifier text,
    result_text text
);

create table result_values (
    result_id integer not null references results (id) on delete cascade,
    rate_id integer not null,
    code text,
    value text
);
