create table usersession (
    loginid varchar(50),
    paraname varchar(100) not null primary key,
    paravalue varchar(4000),
    starttime datetime default current_timestamp
);
