#!/usr/bin/perl
# Part of the geo stand-in (stubs/geo), not of the program: writes the table of places.json
# as a DB-IP City Lite style .mmdb (names under "en") with MaxMind::DB::Writer::Tree.
use strict;
use warnings;
use JSON::PP;
use MaxMind::DB::Writer::Tree;

my ($table, $out) = @ARGV;
open my $in, '<:raw', $table or die "$table: $!";
my $places = decode_json(do { local $/; <$in> })->{places};
my %types = (country => 'map', subdivisions => ['array', 'map'], city => 'map', location => 'map',
    names => 'map', en => 'utf8_string', latitude => 'double', longitude => 'double');
my $tree = MaxMind::DB::Writer::Tree->new(
    ip_version => 6, record_size => 28, database_type => 'DBIP-City-Lite', languages => ['en'],
    description => { en => 'WWW Log Analyzer geo stand-in' }, map_key_type_callback => sub { $types{ $_[0] } });
for my $place (@$places) {
    $tree->insert_network($place->{network}, {
        country => { names => { en => $place->{country} } },
        subdivisions => [ { names => { en => $place->{region} } } ],
        city => { names => { en => $place->{city} } },
        location => { latitude => $place->{latitude}, longitude => $place->{longitude} } });
}
open my $fh, '>:raw', $out or die "$out: $!";
$tree->write_tree($fh);
close $fh;
